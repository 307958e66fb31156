/*
 * Runs the commands of SSH sessions as local processes through an alias table. OnSession maps the
 * command and its arguments through the aliases. On a match it installs a handler that starts the
 * process, streams its output and error to the channel, and returns its exit code. Running
 * processes are tracked by session id, one per session, and OnDisposed kills a session's running
 * process.
 */
using Serilog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace Rebex.BuruSftp
{
    public class RemoteCommandExecutor : ISubsystemEventListener
    {
        private readonly IDictionary<string, string> _aliases;
        private readonly ConcurrentDictionary<int, RemoteProcess> _processes = new ConcurrentDictionary<int, RemoteProcess>();

        public RemoteCommandExecutor(IDictionary<string, string> aliases)
        {
            _aliases = aliases ?? throw new ArgumentNullException(nameof(aliases));
        }

        public static RemoteCommandExecutor CreateFrom(string? aliasesFile)
        {
            var aliases = ShellAliasesLoader.LoadFrom(aliasesFile);
            return new RemoteCommandExecutor(aliases);
        }

        public void OnSession(Session session, SessionContext ctx)
        {
            // The plain sh command is never mapped and keeps its default handling.
            if (session.Command == "sh")
                return;

            // The command is placed before its arguments, so templates refer to it as $0 and to
            // the arguments as $1 onward.
            string[] args = ArrayHelper.Prepend(session.Arguments, session.Command);
            if (!TryMapCommand(args, out var command))
            {
                return;
            }

            session.CommandHandler = HandleCommand;
            return;

            int HandleCommand(string[] args, ShellChannel channel)
            {
                try
                {
                    // This is an early check for an overlapping command in the same session;
                    // TryAdd below repeats it atomically.
                    if (_processes.ContainsKey(session.Info.SessionId))
                        throw new InvalidOperationException("Previous command has not finished yet.");
                    var currentDirectory = channel.CurrentDirectory;
                    var workingDirectory = ctx.Session.GetNativePath(currentDirectory);
                    // Output and error each get their own pipe with a 524288-byte buffer.
                    PipeHelper.CreatePipe(out var outputRead, out var outputWrite, 524288);
                    PipeHelper.CreatePipe(out var errorRead, out var errorWrite, 524288);

                    var poptions = new ProcessLaunchOptions(command)
                    {
                        WorkingDirectory = workingDirectory,
                        AccessToken = ctx.WindowsIdentity?.AccessToken,
                        UserName = ctx.WindowsIdentity?.Username,
                        Password = ctx.WindowsIdentity?.Password,
                        StandardError = errorWrite,
                        StandardOutput = outputWrite,
                    };

                    var added = false;
                    try
                    {
                        // The process is resumed only after it is registered and both copy tasks
                        // exist. This way its output is being read and OnDisposed can find the
                        // process to kill it.
                        using var remoteProcess = RemoteProcess.Start(poptions, true, null);
                        if (!(added = _processes.TryAdd(session.Info.SessionId, remoteProcess)))
                            throw new InvalidOperationException("Previous command has not finished yet. Race condition.");

                        Task outputTask = PipeHelper.CopyToStreamAsync(outputRead, channel.GetOutputStream(), true);
                        Task errorTask = PipeHelper.CopyToStreamAsync(errorRead, channel.GetErrorStream(), true);
                        remoteProcess.Resume();
                        // Both streams are fully copied before the exit code is read, and a
                        // missing exit code yields 0.
                        outputTask.Wait();
                        errorTask.Wait();
                        return (int)remoteProcess.ExitCode.GetValueOrDefault();
                    }
                    finally
                    {
                        // Only this command's own entry is removed; a rejected one leaves the running
                        // command's entry and closes its unused pipes.
                        if (added) _processes.TryRemove(session.Info.SessionId, out var _);
                        else foreach (var pipe in new[] { outputRead, outputWrite, errorRead, errorWrite }) pipe.Dispose();
                    }
                }
                catch (Exception exc)
                {
                    // Failures are logged with the session's original command and arguments and
                    // then rethrown.
                    Log.Error(exc, "An error occurred when processing custom command {command} {args}", session.Command, session.Arguments);
                    throw;
                }
            }
        }

        public void OnDisposed(SessionInfo session)
        {
            if (_processes.TryRemove(session.SessionId, out var process))
                process.Kill();
        }

        /// <summary>
        /// Fails only when neither the first element nor the * entry has an alias; otherwise the
        /// template is expanded with the whole array.
        /// </summary>
        internal bool TryMapCommand(string[] rawCommand, [NotNullWhen(true)] out string? command)
        {
            var aliasedCommand = MapAlias(rawCommand[0]);
            if (aliasedCommand is null)
            {
                command = null;
                return false;
            }
            else
            {
                command = OsTools.ApplyArguments(aliasedCommand, rawCommand);
                return true;
            }
        }

        /// <summary>
        /// An exact alias wins; otherwise the * entry, if present, serves every command.
        /// </summary>
        internal string? MapAlias(string command)
        {
            if (!_aliases.TryGetValue(command, out var alias))
            {
                if (!_aliases.TryGetValue("*", out alias))
                    return null;
            }
            return alias;
        }
    }
}
