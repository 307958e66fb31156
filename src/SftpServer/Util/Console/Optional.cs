namespace Rebex.SftpServer.Util
{
	/// <summary>A value that may be absent, where null is itself a value.</summary>
	public readonly struct Optional<T>
	{
		private readonly T value;

		private Optional(T value)
		{
			this.value = value;
			HasValue = true;
		}

		public static Optional<T> None => default;
		public static Optional<T> Some(T value) => new(value);

		public bool HasValue { get; }
		public T Value => HasValue ? value : throw new InvalidOperationException("The optional value is not set.");

		public T GetValueOrDefault(T fallback) => HasValue ? value : fallback;
		public override string ToString() => HasValue ? value?.ToString() ?? "" : "(none)";
	}
}
