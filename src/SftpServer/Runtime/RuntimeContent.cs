namespace Rebex.SftpServer;

using Burusftp;
using Rebex.BuruSftp;

/// <summary>A piece of content the running application holds (a started server).</summary>
public interface IRuntimeContent
{
}

/// <summary>Runtime content that is started and stopped with the application.</summary>
public interface IRuntimeComponent : IDisposable
{
    void Start();
}

/// <summary>Loads the servers the configuration asks for, each as one runtime component.</summary>
public class RuntimeContentLoader
{
    private readonly BuruServiceHostBase _host;

    public RuntimeContentLoader(BuruServiceHostBase host)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
    }

    public async Task<IRuntimeContent[]> LoadAsync()
    {
        var servers = await _host.CreateRunners().ConfigureAwait(false);
        return servers.Select(static s => (IRuntimeContent)new ServerInstance(s)).ToArray();
    }
}

/// <summary>What the application runs at the moment; replaced as a whole, never changed in place.</summary>
public class RuntimeState
{
    public static RuntimeState Default => new();

    public IRuntimeContent[] Contents { get; set; } = Array.Empty<IRuntimeContent>();

    public RuntimeState Clone() => (RuntimeState)MemberwiseClone();
}

/// <summary>Holds the current value of a state and swaps it atomically.</summary>
public class StateHolder<T> where T : class
{
    private T _current;
    private readonly Action<T>? _changed;

    public StateHolder(T initial, Action<T>? changed)
    {
        _current = initial ?? throw new ArgumentNullException(nameof(initial));
        _changed = changed;
    }

    public T Current => Volatile.Read(ref _current);

    public T Update(Func<T, T> update)
    {
        T current, updated;
        do
        {
            current = Current;
            updated = update(current);
        } while (Interlocked.CompareExchange(ref _current, updated, current) != current);
        _changed?.Invoke(updated);
        return updated;
    }
}
