// Stands in for the file-server library's session objects and event arguments (Rebex.Net.Servers): what the
// server tells the project about connections, logins, shell/exec/subsystem requests, file access and disconnects.
using System.Net;

namespace Rebex.Net.Servers;

public enum FileSystemOperation { List, Read, Write, Create, Delete, Rename, SetAttributes }

public enum FileSystemObjectType { File, Directory }

/// <summary>One client connection, from connect to disconnect.</summary>
public class SessionInfo
{
    public SessionInfo(int sessionId, IPEndPoint remoteEndPoint)
    {
        SessionId = sessionId;
        RemoteEndPoint = remoteEndPoint;
    }

    public int SessionId { get; }
    public IPEndPoint RemoteEndPoint { get; }
    public IPAddress IP => RemoteEndPoint.Address;
    public IPAddress ClientAddress => IP;
    /// <summary>The logged-in user's name; null before login.</summary>
    public string? UserName { get; internal set; }
    public string? Username => UserName;
    /// <summary>What the project attached at login (<see cref="AuthenticatingEventArgs.AddContext"/>).</summary>
    public object? Context { get; set; }
    public object? Data { get; set; }
    public object? FileSystem { get; set; }
}

public class ConnectingEventArgs : EventArgs
{
    public ConnectingEventArgs(IPEndPoint remoteEndPoint) => RemoteEndPoint = remoteEndPoint;
    public IPEndPoint RemoteEndPoint { get; }
    public IPAddress ClientAddress => RemoteEndPoint.Address;
    /// <summary>Set to false to refuse the connection before any login.</summary>
    public bool Allow { get; set; } = true;
}

/// <summary>One login attempt (password or a public key whose signature the transport has verified).</summary>
public class AuthenticatingEventArgs : EventArgs
{
    public AuthenticatingEventArgs(SessionInfo authority, string username, string? password, byte[]? publicKey)
    {
        Authority = authority;
        Username = username;
        Password = password;
        PublicKey = publicKey;
    }

    public SessionInfo Authority { get; }
    public string Username { get; }
    public IPEndPoint RemoteEndPoint => Authority.RemoteEndPoint;
    public string? Password { get; }
    /// <summary>The client key in SSH wire form (as in an authorized_keys line, base64-decoded); null for a password.</summary>
    public byte[]? PublicKey { get; }
    public string? Reason { get; set; }
    internal bool Accepted { get; private set; }
    internal bool Continues { get; private set; }

    public void AddContext(object context, object? data)
    {
        Authority.Context = context;
        Authority.Data = data;
        Accepted = true;
    }

    public void AllowAnotherAttempt(object? data)
    {
        Authority.Data = data;
        Accepted = false;
        Continues = true;
    }

    public void RejectAttempt() => Accepted = false;
}

public class LoginEventArgs : EventArgs
{
    public LoginEventArgs(SessionInfo session, string userName, string? reason = null)
    {
        Session = session;
        UserName = userName;
        Reason = reason;
    }

    public SessionInfo Session { get; }
    public string UserName { get; }
    public IPAddress IP => Session.IP;
    public string? Reason { get; }
}

public class LogoutEventArgs : EventArgs
{
    public LogoutEventArgs(SessionInfo session) => Session = session;
    public SessionInfo Session { get; }
}

public class DisconnectedEventArgs : EventArgs
{
    public DisconnectedEventArgs(SessionInfo context) => Context = context;
    public SessionInfo Context { get; }
}

public class ServerErrorEventArgs : EventArgs
{
    public ServerErrorEventArgs(Exception error, SessionInfo? session)
    {
        Error = error;
        Session = session;
    }

    public Exception Error { get; }
    public SessionInfo? Session { get; }
    public int SessionId => Session?.SessionId ?? 0;
}

public class PermissionEventArgs : EventArgs
{
    public PermissionEventArgs(SessionInfo context, string path, FileSystemOperation operation, FileSystemObjectType objectType)
    {
        Context = context;
        Path = path;
        Operation = operation;
        ObjectType = objectType;
    }

    public SessionInfo Context { get; }
    public object? ExecutionContext => Context.Context;
    public string Path { get; }
    public FileSystemOperation Operation { get; }
    public FileSystemObjectType ObjectType { get; }
    public bool Allowed { get; private set; }
    public void PerformOperation() => Allowed = true;
    public void DenyPermission() => Allowed = false;
}

public class AccessEventArgs : EventArgs
{
    public AccessEventArgs(SessionInfo session, string path, FileSystemOperation accessMode)
    {
        Session = session;
        Path = path;
        AccessMode = accessMode;
    }

    public SessionInfo Session { get; }
    public string Path { get; }
    public FileSystemOperation AccessMode { get; }
}

public class FileTransferCompletedEventArgs : EventArgs
{
    public FileTransferCompletedEventArgs(SessionInfo session, string path, long size)
    {
        Session = session;
        Path = path;
        Size = size;
    }

    public SessionInfo Session { get; }
    public string Path { get; }
    public long Size { get; }
}

/// <summary>An "exec" request; a listener that takes the command sets <see cref="CommandHandler"/>.</summary>
public class Session : EventArgs
{
    public Session(SessionInfo info, string command, string[] arguments)
    {
        Info = info;
        Command = command;
        Arguments = arguments;
    }

    public SessionInfo Info { get; }
    public object? Context => Info.Context;
    public string Command { get; }
    public string[] Arguments { get; }
    /// <summary>Runs the command (arguments with the command first) on the channel; returns the exit status.</summary>
    public Func<string[], ShellChannel, int>? CommandHandler { get; set; }
}

/// <summary>A "shell" request (with or without a terminal), or an "exec" request no command handler took.</summary>
public class ShellStartingEventArgs : EventArgs
{
    public ShellStartingEventArgs(SessionInfo session, ShellChannel channel, string? command)
    {
        Session = session;
        Channel = channel;
        Command = command;
    }

    public SessionInfo Session { get; }
    public object? Context => Session.Context;
    public ShellChannel Channel { get; }
    public string? Command { get; }
    /// <summary>Run on the channel after the event; its result is sent as the exit status.</summary>
    public Func<Task<int>>? Runner { get; set; }
    public string? RejectReason { get; set; }
}
