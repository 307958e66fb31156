using System.Reflection;
using System.Text;
using Rebex.SftpServer.ConsoleApp;

namespace Rebex.SftpServer.Cli
{
	/// <summary>Help for the program and its commands, from the attributes' help texts.</summary>
	public static class Help
	{
		public static void Print(string program, IReadOnlyList<string> path) => StdOut.Instance.Output(Text(program, path, ConsoleAppVerbHandler.SupportedVerbTypes));

		public static string Text(string program, IReadOnlyList<string> path, Type[] verbTypes)
		{
			var types = CommandLine.Commands(verbTypes);
			var prefix = string.Join(" ", path);
			var exact = types.Where(t => string.Join(" ", t.Path).Equals(prefix, StringComparison.OrdinalIgnoreCase) && (path.Count > 0 || t.Type == typeof(HelpCliOptions))).ToList();
			var sub = types.Where(t => t.Path.Length > path.Count && t.Path.Take(path.Count).SequenceEqual(path, StringComparer.OrdinalIgnoreCase) && !t.Path[0].StartsWith("__"))
				.GroupBy(t => string.Join(" ", t.Path)).OrderBy(g => g.Key, StringComparer.Ordinal).ToList();
			var sb = new StringBuilder();

			if (path.Count == 0)
			{
				sb.AppendLine($"Usage: {program} <command> [options]");
				sb.AppendLine("Without a command:");
				foreach (var t in types.Where(t => t.Path.Length == 0 && t.Type != typeof(WindowsHelpCliOptions)))
					Options(sb, t.Type, own: true, showRequired: false);
				sb.AppendLine();
			}
			else
			{
				foreach (var (type, _) in exact)
				{
					if (sb.Length > 0) sb.AppendLine();
					var verb = type.GetCustomAttributes<VerbAttribute>(true).FirstOrDefault(v => v.Name == path[^1] && v.HelpText != null);
					sb.AppendLine($"Usage: {program} {prefix}{Positionals(type)} [options]");
					if (verb?.HelpText != null) sb.AppendLine("  " + verb.HelpText);
					Options(sb, type, own: true);
				}
			}

			if (sub.Count > 0)
			{
				if (sb.Length > 0 && path.Count > 0) sb.AppendLine();
				sb.AppendLine(path.Count == 0 ? "Commands:" : $"Commands of '{prefix}':");
				foreach (var group in sub)
				{
					var last = group.SelectMany(t => t.Type.GetCustomAttributes<VerbAttribute>(true)).LastOrDefault(v => v.HelpText != null && v.Name == group.First().Path[^1]);
					sb.AppendLine($"  {group.Key,-24} {last?.HelpText}");
				}
			}

			sb.AppendLine();
			sb.AppendLine("Common options:");
			Options(sb, typeof(VerbOptionsBaseline), own: false);
			if (path.Count == 0 || sub.Count > 0) sb.AppendLine($"Run '{program} {(prefix.Length > 0 ? prefix + " " : "")}<command> --help' for a command's options.");
			return sb.ToString().TrimEnd();
		}

		/// <summary>Enum names as typed on the command line (<c>SftpsApp</c> is <c>sftps-app</c>).</summary>
		public static string Kebab(string name) => string.Concat(name.Select((c, i) => i > 0 && char.IsUpper(c) && char.IsLower(name[i - 1]) ? "-" + c : c.ToString())).ToLowerInvariant();

		private static string Positionals(Type type) => string.Concat(CommandLine.Positions(type).OrderBy(x => x.AfterVerb ? 100 + x.Index : x.Index)
			.Select(x => x.Required ? $" <{x.Name}>" : $" [{x.Name}]"));

		private static void Options(StringBuilder sb, Type type, bool own, bool showRequired = true)
		{
			foreach (var (property, option) in CommandLine.Options(type))
			{
				var common = property.DeclaringType == typeof(VerbOptionsBase);
				if (common == own || property.GetCustomAttribute<DeprecatedAttribute>() != null) continue;
				var names = (option.ShortName != '\0' ? "-" + option.ShortName + (option.LongName != null ? ", " : "") : "    ") + (option.LongName != null ? "--" + option.LongName : "");
				var text = option.HelpText ?? "";
				var defaults = property.GetCustomAttribute<DefaultValueNamesAttribute>();
				if (defaults != null) text += $" Default: {string.Join(", ", defaults.Names)}.";
				if (option.Required && showRequired) text += " (required)";
				sb.AppendLine($"  {names + Placeholder(property),-30} {text.Trim()}");
			}
		}

		private static string Placeholder(PropertyInfo property)
		{
			var type = property.PropertyType;
			var element = type.IsArray ? type.GetElementType()! : type;
			element = Nullable.GetUnderlyingType(element) ?? element;
			var isSwitch = property.GetCustomAttribute<SwitchArgumentAttribute>() != null;
			if (element == typeof(bool)) return isSwitch ? " [true|false]" : "";
			var value = element.IsEnum ? string.Join("|", Enum.GetNames(element).Select(Kebab)) : "value";
			return isSwitch ? $" [{value}]" : type.IsArray ? $" <{value}>..." : $" <{value}>";
		}
	}
}
