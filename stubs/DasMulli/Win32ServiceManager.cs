// Stands in for the Windows Service Control Manager (what DasMulli.Win32.ServiceUtils.Win32ServiceManager and
// ServiceController talk to): registrations live in one JSON file (DASMULLI_SERVICES_FILE, or
// ~/.local/share/win32-services/services.json); a registered command runs as a background process, its output
// appended to <name>.log beside that file; stopping sends SIGTERM. The account is recorded, not logged on.
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace DasMulli.Win32.ServiceUtils;

public sealed class ServiceDefinition
{
    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string CommandLine { get; set; } = "";
    public string Account { get; set; } = "";
    public string StartMode { get; set; } = "";
    public int Pid { get; set; }
    public bool Running { get; set; }
}

public static class Win32ServiceManager
{
    public static string RegistryFile => Environment.GetEnvironmentVariable("DASMULLI_SERVICES_FILE") is { Length: > 0 } f
        ? f
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "win32-services", "services.json");

    public static string LogFile(string name) => Path.Combine(Path.GetDirectoryName(RegistryFile)!, name + ".log");

    public static ServiceDefinition? Find(string name) => Update(d => d.GetValueOrDefault(name), write: false);

    public static bool Exists(string name) => Find(name) != null;

    public static bool IsRunning(string name) => Find(name) is { Running: true } d && IsAlive(d.Pid);

    public static void CreateOrUpdateService(ServiceDefinition definition)
    {
        Update(d =>
        {
            if (d.TryGetValue(definition.Name, out var old)) (definition.Pid, definition.Running) = (old.Pid, old.Running);
            return d[definition.Name] = definition;
        });
    }

    public static bool DeleteService(string name) => Update(d => d.Remove(name));

    /// <summary>Starts the registered command and waits until its host reports running; false if it exits or times out.</summary>
    public static bool StartService(string name, TimeSpan timeout)
    {
        var def = Find(name) ?? throw new InvalidOperationException($"Service {name} does not exist.");
        if (IsRunning(name)) return true;
        var log = LogFile(name);
        var psi = new ProcessStartInfo("/bin/sh") { UseShellExecute = false };
        foreach (var a in new[] { "-c", "exec " + def.CommandLine + " >>\"$1\" 2>&1 </dev/null", "sh", log }) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        Update(d => (d[name].Pid, d[name].Running) = (p.Id, false));
        var until = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < until && !p.HasExited)
        {
            if (Find(name) is { Running: true }) return true;
            Thread.Sleep(100);
        }
        return false;
    }

    public static void StopService(string name, TimeSpan timeout)
    {
        var def = Find(name) ?? throw new InvalidOperationException($"Service {name} does not exist.");
        if (def.Pid != 0 && IsAlive(def.Pid))
        {
            kill(def.Pid, 15);
            var until = DateTime.UtcNow + timeout;
            while (IsAlive(def.Pid) && DateTime.UtcNow < until) Thread.Sleep(100);
            if (IsAlive(def.Pid)) kill(def.Pid, 9);
        }
        Update(d => d.TryGetValue(name, out var x) ? (x.Pid, x.Running) = (0, false) : default);
    }

    /// <summary>Called by the host inside the service process; ignored unless this manager started that process.</summary>
    public static void ReportRunning(string name, bool running)
    {
        Update(d => d.TryGetValue(name, out var x) && x.Pid == Environment.ProcessId ? x.Running = running : false);
    }

    private static bool IsAlive(int pid)
    {
        try
        {
            var stat = File.ReadAllText($"/proc/{pid}/stat");
            return stat[(stat.LastIndexOf(')') + 2)] != 'Z';
        }
        catch (IOException)
        {
            return false;
        }
    }

    private static T Update<T>(Func<Dictionary<string, ServiceDefinition>, T> change, bool write = true)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(RegistryFile)!);
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var fs = new FileStream(RegistryFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                var all = fs.Length == 0 ? new() : JsonSerializer.Deserialize<Dictionary<string, ServiceDefinition>>(fs)!;
                var result = change(all);
                if (write)
                {
                    fs.SetLength(0);
                    JsonSerializer.Serialize(fs, all, new JsonSerializerOptions { WriteIndented = true });
                }
                return result;
            }
            catch (IOException) when (attempt < 50)
            {
                Thread.Sleep(20);
            }
        }
    }

    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int sig);
}
