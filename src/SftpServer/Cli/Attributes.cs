namespace CommandLine
{
	/// <summary>One word of a verb path; several stack with <see cref="Index"/> (0 when unset); words of one index are alternatives.</summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
	public sealed class VerbAttribute(string name) : Attribute
	{
		public string Name { get; } = name;
		public string? HelpText { get; set; }
		public int Index { get; set; } = -1;
	}

	[AttributeUsage(AttributeTargets.Property)]
	public sealed class OptionAttribute : Attribute
	{
		public OptionAttribute(string longName) => LongName = longName;
		public OptionAttribute(char shortName) => ShortName = shortName;
		public OptionAttribute(char shortName, string longName) => (ShortName, LongName) = (shortName, longName);

		public string? LongName { get; }
		public char ShortName { get; }
		public bool Required { get; set; }
		public string? HelpText { get; set; }
	}

	/// <summary>A positional value; <see cref="Index"/> counts from the first verb word.</summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class ValueAttribute(string name) : Attribute
	{
		public string Name { get; } = name;
		public int Index { get; set; }
		public bool Required { get; set; } = true;
		public string? HelpText { get; set; }
	}

	/// <summary>A positional value; the index counts from the first word after the verb path.</summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class ParameterAttribute(string name, int index) : Attribute
	{
		public string Name { get; } = name;
		public int Index { get; } = index;
		public bool Required { get; set; }
		public string? HelpText { get; set; }
	}

	/// <summary>A switch that may be followed by an explicit value (<c>--impersonate false</c>).</summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class SwitchArgumentAttribute : Attribute;

	/// <summary>Names shown in help for the option's default value.</summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class DefaultValueNamesAttribute(params string[] names) : Attribute
	{
		public string[] Names { get; } = names;
	}

	/// <summary>Still accepted, hidden from help.</summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Class)]
	public sealed class DeprecatedAttribute : Attribute;
}
