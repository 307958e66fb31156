using System.Globalization;
using System.Reflection;
using Rebex.SftpServer.Util;

namespace Rebex.SftpServer.Cli
{
	/// <summary>What the command line gave: options of one verb class, a verb path without a command, or errors.</summary>
	public abstract class ParseResult
	{
		public object? Options { get; init; }
		public IReadOnlyList<string> VerbPath { get; init; } = [];
	}

	public sealed class ParseSuccess : ParseResult;

	/// <summary>No command was named, or only the first words of one (<c>user</c>).</summary>
	public sealed class ParseNoVerb : ParseResult;

	public sealed class ParseFailure : ParseResult
	{
		public IReadOnlyList<string> Errors { get; init; } = [];
	}

	/// <summary>
	/// The program's command-line parser. A verb path is the class's stacked <c>[Verb]</c> words; where several classes share
	/// a path (or have none), the one that parses without errors and with the most required options given is chosen.
	/// </summary>
	public static class CommandLine
	{
		private static readonly string[] HelpTokens = ["-h", "--help", "/?", "-?"];
		private static readonly string[] CommonSwitches = ["--no-color", "--wait-for-keypress", "--service"];

		public static ParseResult Parse(Type[] verbTypes, string[] args)
		{
			var words = args.Where(a => !CommonSwitches.Contains(a)).TakeWhile(a => !a.StartsWith('-') && a != "/?").ToArray();
			var paths = Commands(verbTypes);
			var baseline = new VerbOptionsBaseline
			{
				NoColor = args.Contains("--no-color"),
				WaitForKeyPress = args.Contains("--wait-for-keypress"),
			};

			if (args.All(CommonSwitches.Contains)) return new ParseNoVerb { Options = baseline };

			var matching = paths.Where(p => StartsWith(words, p.Path)).ToList();
			var length = matching.Count == 0 ? -1 : matching.Max(p => p.Path.Length);
			// The longest start of the words that some command path begins with (for help and "user" alone).
			var known = Enumerable.Range(0, words.Length + 1).Last(n => paths.Any(p => StartsWith(p.Path, words[..n])));

			if (args.Any(HelpTokens.Contains))
			{
				var help = paths.FirstOrDefault(p => p.Path.Length == known && StartsWith(p.Path, words[..known]) && p.Path.Length > 0);
				var opts = help.Type != null ? (VerbOptionsBase)Activator.CreateInstance(help.Type)! : new HelpCliOptions { Command = words[..known] };
				opts.Help = true;
				opts.NoColor = baseline.NoColor;
				return new ParseSuccess { Options = opts, VerbPath = words[..known] };
			}

			if (length <= 0 && words.Length > 0)
			{
				if (known == words.Length) return new ParseNoVerb { Options = baseline, VerbPath = words };
				return new ParseFailure { Options = baseline, VerbPath = words[..known], Errors = [$"Unknown command '{string.Join(" ", words[..(known + 1)])}'."] };
			}

			var attempts = matching.Where(p => p.Path.Length == length)
				.Select(p => (p.Path, Attempt: TryParse(p.Type, p.Path.Length, args)))
				.ToList();
			var best = attempts.Where(a => a.Attempt.Errors.Count == 0).OrderByDescending(a => a.Attempt.RequiredGiven).FirstOrDefault();
			if (best.Attempt != null) return new ParseSuccess { Options = best.Attempt.Options, VerbPath = best.Path };

			// A class chosen by a required option (user inspect --print-schema) is only a special form of its verb.
			var failed = attempts.OrderBy(a => a.Attempt.Errors.Count).ThenBy(a => a.Attempt.RequiredOptions).First();
			return new ParseFailure { Options = baseline, VerbPath = failed.Path, Errors = failed.Attempt.Errors };
		}

		/// <summary>
		/// Prints errors or help where the parse gave no command to run. False: the arguments are wrong. True with null: nothing
		/// to run (help was printed). The help index names the program's help (its first path segment is the program's name).
		/// </summary>
		public static bool TryGetVerbOptions(ParseResult result, string helpIndex, out VerbOptionsBase? options)
		{
			options = null;
			var program = helpIndex.Split('/', '\\')[0];
			switch (result)
			{
				case ParseFailure failure:
					foreach (var error in failure.Errors) ConsoleLogger.Error.WriteError(error);
					System.Console.Error.WriteLine($"Run '{string.Join(" ", [program, .. failure.VerbPath, "--help"])}' for usage.");
					return false;
				case ParseNoVerb noVerb:
					Cli.Help.Print(program, noVerb.VerbPath);
					return true;
				case ParseSuccess { Options: HelpCliOptions help }:
					Cli.Help.Print(program, help.Command ?? []);
					return true;
				case ParseSuccess { Options: VerbOptionsBase { Help: true } or WindowsHelpCliOptions }:
					Cli.Help.Print(program, result.VerbPath);
					return true;
				default:
					options = (VerbOptionsBase?)result.Options;
					return options != null;
			}
		}

		/// <summary>Every verb path of the concrete verb classes.</summary>
		internal static List<(Type Type, string[] Path)> Commands(Type[] verbTypes) =>
			verbTypes.Where(t => !t.IsAbstract).SelectMany(t => VerbPaths(t).Select(p => (t, p))).ToList();

		/// <summary>Verb words with the same index are other names of one word (<c>filezilla</c> / <c>import-users</c>).</summary>
		internal static IEnumerable<string[]> VerbPaths(Type type) =>
			type.GetCustomAttributes<VerbAttribute>(true).GroupBy(v => Math.Max(v.Index, 0)).OrderBy(g => g.Key)
				.Aggregate(new[] { Array.Empty<string>() }.AsEnumerable(), (paths, word) => paths.SelectMany(p => word.Select(v => (string[])[.. p, v.Name])));

		internal static IEnumerable<(PropertyInfo Property, OptionAttribute Option)> Options(Type type) =>
			type.GetProperties().Select(p => (p, p.GetCustomAttribute<OptionAttribute>())).Where(x => x.Item2 != null)!;

		/// <summary>Positional values: a <c>[Value]</c> index counts from the first verb word, a <c>[Parameter]</c> one after the verb path.</summary>
		internal static IEnumerable<(PropertyInfo Property, string Name, bool Required, int Index, bool AfterVerb)> Positions(Type type)
		{
			foreach (var p in type.GetProperties())
			{
				if (p.GetCustomAttribute<ValueAttribute>() is { } v) yield return (p, v.Name, v.Required, v.Index, false);
				else if (p.GetCustomAttribute<ParameterAttribute>() is { } a) yield return (p, a.Name, a.Required, a.Index, true);
			}
		}

		internal static string Name(OptionAttribute option) => option.LongName != null ? "--" + option.LongName : "-" + option.ShortName;

		private static bool StartsWith(IReadOnlyList<string> words, IReadOnlyList<string> start) =>
			start.Count <= words.Count && start.Select((w, i) => string.Equals(w, words[i], StringComparison.OrdinalIgnoreCase)).All(x => x);

		private sealed record Attempt(object Options, List<string> Errors, int RequiredGiven, int RequiredOptions);

		private static Attempt TryParse(Type type, int verbWords, string[] args)
		{
			var target = Activator.CreateInstance(type)!;
			var errors = new List<string>();
			var options = Options(type).ToList();
			var positional = new List<string>();
			var given = new HashSet<PropertyInfo>();

			for (var i = 0; i < args.Length; i++)
			{
				var arg = args[i];
				if (arg == "--")
				{
					positional.AddRange(args[(i + 1)..]);
					break;
				}

				if (!arg.StartsWith('-') || arg.Length == 1)
				{
					positional.Add(arg);
					continue;
				}

				var (name, inline) = arg.IndexOf('=') is var eq and > 0 ? (arg[..eq], arg[(eq + 1)..]) : (arg, null);
				var match = options.FirstOrDefault(o => name.StartsWith("--")
					? o.Option.LongName == name[2..]
					: name.Length == 2 && o.Option.ShortName == name[1]);
				if (match.Property == null)
				{
					errors.Add($"Unknown option '{name}'.");
					continue;
				}

				if (!given.Add(match.Property)) errors.Add($"Option '{name}' is given more than once.");
				var values = TakeValues(match.Property, inline, args, ref i);
				if (values == null)
				{
					errors.Add($"Option '{name}' needs a value.");
					continue;
				}

				Set(target, match.Property, values, name, errors);
			}

			positional.RemoveRange(0, verbWords);
			var positions = Positions(type).Select(x => (x.Property, Index: x.AfterVerb ? x.Index : x.Index - verbWords, x.Name, x.Required))
				.OrderBy(x => x.Index).ToList();
			var used = 0;
			foreach (var position in positions)
			{
				if (position.Index < positional.Count)
				{
					var values = position.Property.PropertyType.IsArray ? positional.Skip(position.Index).ToList() : [positional[position.Index]];
					Set(target, position.Property, values, position.Name, errors);
					given.Add(position.Property);
					used = Math.Max(used, position.Index + values.Count);
				}
				else if (position.Required) errors.Add($"Missing value '{position.Name}'.");
			}

			errors.AddRange(positional.Skip(used).Select(p => $"Unexpected value '{p}'."));
			errors.AddRange(options.Where(o => o.Option.Required && !given.Contains(o.Property)).Select(o => $"Required option '{Name(o.Option)}' is missing."));
			var requiredOptions = options.Count(o => o.Option.Required);
			return new Attempt(target, errors, requiredOptions + positions.Count(p => p.Required), requiredOptions);
		}

		/// <summary>The option's values: one, several (arrays), or none for a switch (null: a value is missing).</summary>
		private static List<string>? TakeValues(PropertyInfo property, string? inline, string[] args, ref int i)
		{
			var type = property.PropertyType;
			var next = i + 1 < args.Length ? args[i + 1] : null;
			var isSwitch = property.GetCustomAttribute<SwitchArgumentAttribute>() != null;
			if (inline != null) return [inline];
			if ((Nullable.GetUnderlyingType(type) ?? type) == typeof(bool))
			{
				if (!isSwitch || !bool.TryParse(next, out _)) return ["true"];
				i++;
				return [next!];
			}

			if (type.IsArray)
			{
				var values = args.Skip(i + 1).TakeWhile(a => !a.StartsWith('-')).ToList();
				i += values.Count;
				return values.Count == 0 ? null : values;
			}

			if (next != null && (!isSwitch || !next.StartsWith('-')))
			{
				i++;
				return [next];
			}

			return isSwitch ? [""] : null;
		}

		private static void Set(object target, PropertyInfo property, List<string> values, string name, List<string> errors)
		{
			var type = property.PropertyType;
			var value = values[0];
			try
			{
				object? converted;
				if (type.IsArray)
				{
					var array = Array.CreateInstance(type.GetElementType()!, values.Count);
					for (var i = 0; i < values.Count; i++) array.SetValue(Convert(value = values[i], type.GetElementType()!), i);
					converted = array;
				}
				else converted = Convert(value, type);

				property.SetValue(target, converted);
			}
			catch (Exception ex) when (ex is FormatException or OverflowException or ArgumentException or InvalidCastException or TargetInvocationException)
			{
				var reason = (ex.InnerException ?? ex).Message;
				errors.Add($"Invalid value '{value}' for '{name}': {reason}");
			}
		}

		internal static object? Convert(string value, Type type)
		{
			var plain = Nullable.GetUnderlyingType(type) ?? type;
			if (plain == typeof(string)) return value;
			if (plain.IsEnum) return ParseEnum(value, plain);
			if (plain == typeof(DateTime)) return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces);
			if (plain == typeof(Version)) return Version.Parse(value);
			if (plain == typeof(TimeSpan)) return TimeSpan.Parse(value, CultureInfo.InvariantCulture);
			if (plain.IsGenericType && plain.GetGenericTypeDefinition() == typeof(Optional<>))
				return plain.GetMethod(nameof(Optional<int>.Some))!.Invoke(null, [Convert(value, plain.GetGenericArguments()[0])]);
			return System.Convert.ChangeType(value, plain, CultureInfo.InvariantCulture);
		}

		/// <summary>Enum names without regard to case, dashes or underscores (<c>sftps-app</c> is <c>SftpsApp</c>).</summary>
		private static object ParseEnum(string value, Type type)
		{
			static string Plain(string s) => s.Replace("-", "").Replace("_", "").ToLowerInvariant();
			var name = Enum.GetNames(type).FirstOrDefault(n => Plain(n) == Plain(value));
			if (name != null) return Enum.Parse(type, name);
			throw new FormatException("expected one of " + string.Join(", ", Enum.GetNames(type).Select(Cli.Help.Kebab)) + ".");
		}
	}
}
