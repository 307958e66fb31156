using System.Reflection;
using Spectre.Console;
using Rebex.SftpServer.Util.Console;

namespace Rebex.SftpServer
{
	/// <summary>The process exit codes.</summary>
	public enum ExitCode
	{
		Success = 0,
		Error = 1,
		InvalidArguments = 2,
		NoVerb = 3,
		NotFound = 4,
		UnlicensedError = 5,
		InvalidLicense = 6,
	}

	public enum ReturnCode
	{
		ExitSuccess = 0,
		ExitFailure = 1,
	}

	/// <summary>An error for the user: its message is printed (unless silent), with an optional hint, and it carries the exit code.</summary>
	public sealed class DomainException : Exception
	{
		private DomainException(Exception inner, ExitCode code, string? hint, bool silent, string? message = null) : base(message ?? inner.Message, inner)
		{
			Code = code;
			Hint = hint;
			IsSilent = silent;
		}

		public ExitCode Code { get; }
		public string? Hint { get; }
		public bool IsSilent { get; }

		public static DomainException New(Exception ex) => ex as DomainException ?? new(ex, ExitCodeMapper.CodeOf(ex), null, false);
		public static DomainException WithCode(Exception ex, ExitCode code) => new(Unwrap(ex), code, (ex as DomainException)?.Hint, false);
		public static DomainException WithHint(Exception ex, string hint) => new(Unwrap(ex), ExitCodeMapper.CodeOf(ex), hint, false);
		/// <summary>The message was already printed.</summary>
		public static DomainException Silent(Exception ex) => new(Unwrap(ex), ExitCodeMapper.CodeOf(ex), null, true);

		internal static DomainException WithMessage(Exception ex, string message) => new(Unwrap(ex), ExitCodeMapper.CodeOf(ex), null, false, message);

		private static Exception Unwrap(Exception ex) => ex is DomainException d ? d.InnerException! : ex;
	}

	public static class ExitCodeMapper
	{
		/// <summary>Prints what went wrong and gives the exit code for it.</summary>
		public static ExitCode FromException(Exception ex)
		{
			ex = Unwrap(ex);
			var domain = ex as DomainException;
			if (domain is not { IsSilent: true })
			{
				// Handlers build their messages and hints as markup with the values escaped; other text falls back to plain.
				ConsoleLogger.Error.Error(domain?.Hint == null ? ex.Message : ex.Message + Environment.NewLine + domain.Hint);
			}

			var code = CodeOf(ex);
			if (code == ExitCode.Error) Serilog.Log.Debug(ex, "Command failed");
			return code;
		}

		internal static ExitCode CodeOf(Exception ex) => Unwrap(ex) switch
		{
			DomainException d => d.Code,
			KeyNotFoundException or FileNotFoundException or DirectoryNotFoundException => ExitCode.NotFound,
			ArgumentException or FormatException => ExitCode.InvalidArguments,
			_ => ExitCode.Error,
		};

		private static Exception Unwrap(Exception ex)
		{
			while (ex is AggregateException { InnerExceptions.Count: 1 } or TargetInvocationException && ex.InnerException != null)
				ex = ex.InnerException;
			return ex;
		}
	}

	public static class ProgramExitHandler
	{
		/// <summary>Ends the process; tests replace it to keep the test host alive.</summary>
		internal static Action<ExitCode> Exit = code => Environment.Exit((int)code);

		[System.Diagnostics.CodeAnalysis.DoesNotReturn]
		public static void ExitWithError(ExitCode code, Exception? ex)
		{
			if (ex != null) ConsoleLogger.Error.WriteError(ex.Message);
			System.Console.Out.Flush();
			Exit(code);
			throw DomainException.Silent(DomainException.WithCode(ex ?? new InvalidOperationException(code.ToString()), code));
		}
	}
}

namespace Rebex.SftpServer.Util.Console
{
	public static class ExceptionExtensions
	{
		/// <summary>Returns the exception to be thrown again (<c>throw ex.Rethrow()</c>) as a user error.</summary>
		public static Exception Rethrow(this Exception ex) => Rebex.SftpServer.DomainException.New(ex);

		/// <summary>Keeps the original stack trace (in <see cref="Exception.Data"/>) when the exception is thrown again.</summary>
		public static Exception PreserveStackTrace(this Exception ex)
		{
			if (ex.StackTrace != null && !ex.Data.Contains("OriginalStackTrace")) ex.Data["OriginalStackTrace"] = ex.StackTrace;
			return ex;
		}

		/// <summary>The exception, whose details were already printed or logged.</summary>
		public static Exception MarkAsReported(this Exception ex) => Rebex.SftpServer.DomainException.Silent(ex);

		/// <summary>The exception with the message the user sees.</summary>
		public static Exception Msg(this Exception ex, string message) => Rebex.SftpServer.DomainException.WithMessage(ex, message);
	}
}

namespace Rebex.BuruSftp
{
	public static class Oops
	{
		/// <summary>The exception as a user error, its hint rendered from a log message template.</summary>
		public static Exception Hey(Exception ex, string template, params object?[] args)
		{
			var i = 0;
			var text = System.Text.RegularExpressions.Regex.Replace(template, @"\{[^{}]+\}", m => i < args.Length ? args[i++]?.ToString() ?? "" : m.Value);
			return Rebex.SftpServer.DomainException.WithHint(ex, text);
		}
	}
}

namespace Rebex.BuruSftp.Shared
{
	public static class ReleaseInfo
	{
		private static readonly Version AssemblyVersion = typeof(ReleaseInfo).Assembly.GetName().Version ?? new Version(0, 0, 0);

		public static readonly VersionNumber versionNumber = new(AssemblyVersion);
		public static readonly string versionString = versionNumber.ToString();

		public sealed class VersionNumber(Version version)
		{
			public Version ToVersion() => new(version.Major, version.Minor, Math.Max(version.Build, 0));
			public override string ToString() => ToVersion().ToString(3);
		}
	}
}
