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

namespace ojxzz
{
	/// <summary>Other name of <see cref="Rebex.SftpServer.Util.Optional{T}"/>: <c>dmolb</c> is Some, <c>ijqzh</c> None.</summary>
	public static class iaopj<T>
	{
		public static Rebex.SftpServer.Util.Optional<T> dmolb(T value) => Rebex.SftpServer.Util.Optional<T>.Some(value);
		public static Rebex.SftpServer.Util.Optional<T> ijqzh => Rebex.SftpServer.Util.Optional<T>.None;
	}
}

// Namespaces the first-commit files import; their types live elsewhere.
namespace Rebex.SftpServer.Util.Legacy { }
namespace Rebex.SftpServer.Util.Model { }
namespace Rebex.SftpServer.ConsoleApp.Util { }
namespace Rebex.SftpServer.Log { }
namespace Rebex.SftpServer.SshSettings { }
namespace Rebex.SftpServer.Server.Options { }
