using burusftp;

namespace Rebex.SftpServer.Terminal;

/// <summary>
/// Runs the process the terminal policy grants a session on its shell channel: client data to the process input,
/// its output back, its exit status as the channel's.
/// </summary>
public static class TerminalSession
{
    public static void Attach(ShellStartingEventArgs e, burusftp.ExecutionContext context)
    {
        string message = "Shell is not available.";
        if (TerminalAuthentication.Provider is not { } provider
            || !provider(context, new UserPassword(context.KnownPassword), out var policy, out message))
        {
            Serilog.Log.Warning("User {User} refused a shell: {Reason}", context.Username, message);
            e.RejectReason = message;
            return;
        }

        if (policy.CreateProcess() is not { } process)
        {
            Serilog.Log.Information("User {User} refused a shell: shell type does not start a terminal.", context.Username);
            e.RejectReason = "Shell access is not allowed.";
            return;
        }

        var shell = e.Channel;
        e.Runner = () => RunAsync(process, shell, e.Command);
    }

    private static async Task<int> RunAsync(IProcess process, ShellChannel shell, string? command)
    {
        var channel = new ProcessChannel(shell.GetOutputStream(), shell.GetErrorStream());
        try
        {
            process.InitializeTerm(shell.Term!, shell.Columns, shell.Rows);
            await process.InitializeAsync(channel, command).ConfigureAwait(false);
            await process.StartAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Unable to start process {Process}.", process.Name);
            await process.CloseAsync().ConfigureAwait(false);
            throw;
        }

        _ = PumpInputAsync(process, shell.GetInputStream());
        var status = await channel.ExitTask.ConfigureAwait(false);
        await process.CloseAsync().ConfigureAwait(false);
        return status;
    }

    private static async Task PumpInputAsync(IProcess process, Stream input)
    {
        try
        {
            var buffer = new byte[process.MaxPayloadSize];
            int read;
            while ((read = await input.ReadAsync(buffer).ConfigureAwait(false)) > 0)
                await process.WritePacketAsync(new PacketSegment<byte>(buffer, 0, read)).ConfigureAwait(false);
            await process.EndOfStreamAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            // The process ended or the channel closed first.
        }
    }
}
