using System.Text;
using System.Text.RegularExpressions;
using Spectre.Console;

namespace Rebex.SftpServer.Util.Console
{
	/// <summary>
	/// The program's consoles on Spectre.Console. Data goes to standard output unchanged, messages to standard
	/// output (dropped when output is restricted), warnings and errors to standard error. Both consoles follow
	/// <see cref="System.Console.Out"/> / <see cref="System.Console.Error"/> as they are at the time of writing.
	/// </summary>
	public static class Output
	{
		private static bool noColor;
		private static readonly Regex Highlight = new(@"(?<!\[)\[s\]", RegexOptions.Compiled);

		/// <summary>Runs when the program loads, so Spectre's own <see cref="AnsiConsole"/> follows these settings too.</summary>
		[System.Runtime.CompilerServices.ModuleInitializer]
		internal static void Initialize() => Configure();

		public static IAnsiConsole Out { get; private set; }
		public static IAnsiConsole Err { get; private set; }
		public static bool IsRestricted { get; private set; }

		public static ConsoleWriter Terminal { get; } = new(MessageKind.Info);
		public static ConsoleWriter Status { get; } = new(MessageKind.Info);

		public static void DisableColors()
		{
			noColor = true;
			Configure();
		}

		/// <summary>Drops status messages, so only the command's data is printed.</summary>
		public static void RestrictOutput() => IsRestricted = true;

		internal static void Reset()
		{
			noColor = IsRestricted = false;
			Configure();
		}

		/// <summary>The project's <c>[s]</c> (a highlighted value) in Spectre markup.</summary>
		public static string ToSpectre(string markup) => Highlight.Replace(markup, "[bold]");

		private static void Configure()
		{
			Out = Create(false);
			Err = Create(true);
			AnsiConsole.Console = Out;
		}

		private static IAnsiConsole Create(bool error) => AnsiConsole.Create(new AnsiConsoleSettings
		{
			Ansi = AnsiSupport.Detect,
			ColorSystem = noColor ? ColorSystemSupport.NoColors : ColorSystemSupport.Detect,
			Out = new CurrentOutput(error),
		});

		private sealed class CurrentOutput(bool error) : IAnsiConsoleOutput
		{
			public TextWriter Writer => error ? System.Console.Error : System.Console.Out;
			public bool IsTerminal => !(error ? System.Console.IsErrorRedirected : System.Console.IsOutputRedirected);
			public int Width => IsTerminal && System.Console.WindowWidth > 0 ? System.Console.WindowWidth : 4096;
			public int Height => IsTerminal && System.Console.WindowHeight > 0 ? System.Console.WindowHeight : 24;
			public void SetEncoding(Encoding encoding) { }
		}
	}

	public enum MessageKind { Data, Info, Success, Warning, Error }

	/// <summary>One kind of console output; every handler prints through these.</summary>
	public sealed class ConsoleWriter(MessageKind kind)
	{
		public MessageKind Kind { get; } = kind;

		/// <summary>Data, written as it is.</summary>
		public void Output(string text) => Raw(text + Environment.NewLine);

		public void WriteLine(string text) => Line(Kind, text.EscapeMarkup());
		public void MarkupLine(string markup) => Line(Kind, markup);
		public void WriteLineMarkup(string markup) => Line(Kind, markup);
		public void Print(string markup) => Line(Kind, markup);
		public void PrintSuccess(string markup) => Line(MessageKind.Success, markup);
		public void Information(string markup) => Line(MessageKind.Info, markup);
		public void Warning(string markup) => Line(MessageKind.Warning, markup);
		public void Error(string markup) => Line(MessageKind.Error, markup);
		public void WriteError(string text) => Line(MessageKind.Error, text.EscapeMarkup());

		public void info(string text) => Line(MessageKind.Info, text.EscapeMarkup());
		public void markup(string markup) => Line(MessageKind.Info, markup);
		public void warning(string text) => Line(MessageKind.Warning, text.EscapeMarkup());
		public void warningMarkup(string markup) => Line(MessageKind.Warning, markup);
		public void error(string text) => Line(MessageKind.Error, text.EscapeMarkup());
		public void errorMarkup(string markup) => Line(MessageKind.Error, markup);

		private static void Raw(string text)
		{
			System.Console.Out.Write(text);
			System.Console.Out.Flush();
		}

		private static void Line(MessageKind kind, string markup)
		{
			if (kind is MessageKind.Info or MessageKind.Success && Console.Output.IsRestricted) return;
			var console = kind is MessageKind.Warning or MessageKind.Error ? Console.Output.Err : Console.Output.Out;
			var prefix = kind switch { MessageKind.Warning => "Warning: ", MessageKind.Error => "Error: ", _ => "" };
			var text = Console.Output.ToSpectre(markup);
			text = kind switch
			{
				MessageKind.Success => "[green]" + text + "[/]",
				MessageKind.Warning => "[yellow]" + prefix + "[/]" + text,
				MessageKind.Error => "[red]" + prefix + "[/]" + text,
				_ => text,
			};
			try
			{
				console.MarkupLine(text);
			}
			catch (InvalidOperationException)
			{
				// Text that is not valid markup (e.g. an unescaped path with brackets) is printed as it is.
				console.WriteLine(prefix + markup);
			}
		}
	}

	/// <summary>Plain standard output: <see cref="Instance"/> for data, the others for messages.</summary>
	public static class StdOut
	{
		public static ConsoleWriter Instance { get; } = new(MessageKind.Data);
		public static ConsoleWriter Info { get; } = new(MessageKind.Info);
		public static ConsoleWriter Warn { get; } = new(MessageKind.Warning);
	}

	public static class ConsoleOutput
	{
		public static ConsoleWriter Instance { get; } = new(MessageKind.Info);
		public static ConsoleWriter Messages { get; } = new(MessageKind.Info);
		public static ConsoleWriter Raw { get; } = new(MessageKind.Data);
	}

	public static class ConsoleLogger
	{
		public static ConsoleWriter Standard { get; } = new(MessageKind.Info);
		public static ConsoleWriter Error { get; } = new(MessageKind.Error);
	}

	public static class AppConsole
	{
		public static ConsoleWriter Out { get; } = new(MessageKind.Info);
	}
}
