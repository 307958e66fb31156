using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using JsonCons.JmesPath;
using Spectre.Console;

namespace Rebex.SftpServer
{
	/// <summary>
	/// A yes/no option whose "default" leaves the choice to the server settings.
	/// </summary>
	public enum OptionsBooleanValue { Default, True, False }

	public static class EnableStateExtensions
	{
		public static bool? toBool(OptionsBooleanValue value) => value switch
		{
			OptionsBooleanValue.True => true,
			OptionsBooleanValue.False => false,
			_ => null,
		};
	}

	/// <summary>
	/// Features this installation offers; Windows authentication needs Windows and a valid licence of an edition
	/// that offers it (not Free).
	/// </summary>
	public class FeatureDescription(AppLicenseResult license)
	{
		public bool winAuth { get; init; } = OperatingSystem.IsWindows() && license.LicenseLoadResult.xjhki is not (null or LicenseMode.Free);
	}

	public static class nagscreen
	{
		public static string notAvailableIn(string feature) => feature + " is not available in this edition.";
	}

	public static class CliExtensions
	{
		public static string? normalizePath(string? path) => string.IsNullOrWhiteSpace(path) ? null : Path.GetFullPath(path.Trim());
	}

	public static class ConsoleHelpers
	{
		/// <summary>
		/// Asks twice for a new password; an empty answer gives null when allowed (e.g. to remove the password).
		/// </summary>
		public static string? queryNewPassword(bool allowEmpty = false)
		{
			var first = ask("New password: ");
			if (first.Length == 0)
			{
				if (allowEmpty) return null;
				throw DomainException.New(new ArgumentException("Password must not be empty."));
			}

			if (ask("Repeat password: ") != first) throw DomainException.New(new ArgumentException("Passwords do not match."));
			return first;

			static string ask(string prompt)
			{
				if (!Console.IsInputRedirected) return AnsiConsole.Prompt(new TextPrompt<string>(prompt).Secret().AllowEmpty());
				Console.Write(prompt);
				return Console.In.ReadLine() ?? "";
			}
		}
	}

	public static class CoreHelpers
	{
		public static T[] arrayAdd<T>(IEnumerable<T> items, T item) => [.. items, item];

		public static T[] arrayRemove<T>(IEnumerable<T> items, T item) => items.Where(i => !EqualityComparer<T>.Default.Equals(i, item)).ToArray();

		/// <summary>
		/// The list without the item; false when the item is not in it.
		/// </summary>
		public static bool SetWithout<T>(this ImmutableList<T> list, T item, out ImmutableList<T> result)
		{
			result = list.Remove(item);
			return result.Count != list.Count;
		}
	}

	public static class UserMessages
	{
		[DoesNotReturn]
		public static void printNotFound(string username) => throw DomainException.WithCode(new KeyNotFoundException("User " + username + " was not found."), ExitCode.NotFound);
	}

	public static class BuruSftpExceptions
	{
		[DoesNotReturn]
		public static void ThrowUserNotFound(string username) => UserMessages.printNotFound(username);
	}

	public static class ExceptionWrapper
	{
		/// <summary>
		/// Runs the function, turning any failure into a user error.
		/// </summary>
		public static T run<T>(Func<T> function)
		{
			try
			{
				return function();
			}
			catch (Exception e) when (e is not DomainException)
			{
				throw DomainException.New(e);
			}
		}
	}

	public static class validation
	{
		/// <summary>
		/// The time a span from now ends: "90s", "30m", "2h", "1d", "1w" or "hh:mm[:ss]".
		/// </summary>
		public static Parsed<DateTime> timeSpan(string text)
		{
			var m = Regex.Match(text.Trim(), @"^(\d+)\s*([smhdw])$", RegexOptions.IgnoreCase);
			TimeSpan span;
			if (m.Success)
			{
				var n = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
				span = char.ToLowerInvariant(m.Groups[2].Value[0]) switch { 's' => TimeSpan.FromSeconds(n), 'm' => TimeSpan.FromMinutes(n), 'h' => TimeSpan.FromHours(n), 'd' => TimeSpan.FromDays(n), _ => TimeSpan.FromDays(7 * n) };
			}
			else if (!TimeSpan.TryParse(text.Trim(), CultureInfo.InvariantCulture, out span))
			{
				return Parsed<DateTime>.Error($"Invalid time span '{text}'. Use e.g. 30m, 2h, 1d or hh:mm:ss.");
			}

			return span > TimeSpan.Zero ? Parsed<DateTime>.Ok(DateTime.Now + span) : Parsed<DateTime>.Error($"Time span '{text}' must be positive.");
		}
	}

	/// <summary>
	/// A yes/no question on the console; only "y" or "yes" agree.
	/// </summary>
	public static class YesNoQuestion
	{
		public static bool Ask(string question)
		{
			Console.Write(question + " [y/N] ");
			var answer = Console.In.ReadLine()?.Trim().ToLowerInvariant();
			return answer is "y" or "yes";
		}
	}

	/// <summary>
	/// What the CLI knows of running file services: its config provider is no <see cref="FileServerFacade"/>.
	/// </summary>
	public class SftpRuntimeServiceOverview(object? configProvider)
	{
		public object? configProvider { get; } = configProvider;
	}

	public interface IVirtualDirectoryHost
	{
		void AddVirtualDirectory(string physicalPath, FileAccessRights access);
	}

	public class FileServerFacade(IVirtualDirectoryHost server)
	{
		public IVirtualDirectoryHost Server { get; } = server;
	}

	public interface IFileServicesOverview
	{
		object? FileServerManager { get; }
	}

	/// <summary>
	/// The CLI's view: no server runs, so no <see cref="SftpServer.FileServerManager"/> is there.
	/// </summary>
	public class FileServicesOverview(FileServerManager? manager) : IFileServicesOverview
	{
		public object? FileServerManager { get; } = manager;
	}

	public class FileServerManager(FileServer fileServer)
	{
		public FileServer FileServer { get; } = fileServer;
	}

	public static class FileSystemUtil
	{
		public static string? ResolvePath(string? path) => CliExtensions.normalizePath(path);

		/// <summary>
		/// The folder must exist; for rights that change content, this process must be able to write into it.
		/// </summary>
		public static void EnsureFileServerHasAccessRights(FileServer server, string physicalPath, FileAccessRights rights)
		{
			if (!Directory.Exists(physicalPath)) throw new DirectoryNotFoundException("Directory '" + physicalPath + "' does not exist.");
			if ((rights & (FileAccessRights.Write | FileAccessRights.Create | FileAccessRights.Delete)) == 0) return;
			var probe = Path.Combine(physicalPath, ".burusftp-" + Guid.NewGuid().ToString("N"));
			try
			{
				File.WriteAllBytes(probe, []);
				File.Delete(probe);
			}
			catch (Exception e) when (e is IOException or UnauthorizedAccessException)
			{
				throw new UnauthorizedAccessException("The server cannot write into '" + physicalPath + "'.", e);
			}
		}
	}

	public static class CsvUtil
	{
		public static string ToCsvLine(IEnumerable<string?> fields) =>
			string.Join(",", fields.Select(f => f == null ? "" : f.IndexOfAny([',', '"', '\n', '\r']) >= 0 ? "\"" + f.Replace("\"", "\"\"") + "\"" : f));
	}

	public static class JsonUtils
	{
		/// <summary>
		/// Applies a JMESPath query to JSON text and gives the result as indented JSON.
		/// </summary>
		public static string JmesQuery(string json, string query)
		{
			using var doc = JsonDocument.Parse(json);
			using var result = JsonTransformer.Transform(doc.RootElement, query);
			return JsonSerializer.Serialize(result.RootElement, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
		}

		public static string JCamelCase(this string s) => s.Length == 0 ? s : char.ToLowerInvariant(s[0]) + s[1..];
	}

	public static class EmbeddedResourceUtils
	{
		public static string? GetEmbeddedResource(Assembly assembly, string name)
		{
			using var stream = assembly.GetManifestResourceStream(name);
			if (stream == null) return null;
			using var reader = new StreamReader(stream);
			return reader.ReadToEnd();
		}
	}

	public enum ConsoleErrorScope { Within, Outside }

	public record ConsoleError(Exception Exception, ConsoleErrorScope Scope);

	public static class ExceptionUtils
	{
		public static ConsoleError ToConsoleError(Exception e, ConsoleErrorScope scope) => new(e, scope);

		public static void WriteExceptionDetail(ConsoleError error, string markup) => ConsoleLogger.Error.errorMarkup(markup);
	}
}
