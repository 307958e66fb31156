using YamlDotNet.Serialization;

namespace Rebex.BuruSftp.BuruPostInstaller;

/// <summary>
/// Writes the server and web administration configurations from their templates and rewrites their endpoints
/// in place, keeping the rest of the file and its comments.
/// </summary>
public static class ListenerConfigUpdater
{
    /// <summary>Writes the configuration from its template in the folder (config.yaml from config-default.yaml) unless it exists.</summary>
    public static void WriteFromTemplate(string configPath, string templateFolder)
    {
        if (File.Exists(configPath)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(configPath)!);
        File.Copy(Path.Combine(templateFolder, Path.GetFileNameWithoutExtension(configPath) + "-default" + Path.GetExtension(configPath)), configPath);
    }

    /// <summary>Replaces the SSH bindings of the server configuration; each keeps the options of the first binding.</summary>
    public static void UpdateConfiguration(string configPath, IEnumerable<string> endpoints)
    {
        var text = File.ReadAllText(configPath);
        var config = new DeserializerBuilder().Build().Deserialize<Dictionary<string, object>>(text) ?? new();
        var options = (config.GetValueOrDefault("sshBindings") as List<object>)?.FirstOrDefault() as Dictionary<object, object>;
        var rest = options?.Where(o => (string)o.Key != "endpoint").Select(o => $"    {o.Key}: {o.Value}\n") ?? [];
        File.WriteAllText(configPath, ReplaceBlock(text, "sshBindings", endpoints.Select(e => $"  - endpoint: {e}\n" + string.Concat(rest))));
    }

    /// <summary>Replaces the listening endpoints of the web administration configuration.</summary>
    public static void UpdateWebConfiguration(string configPath, IEnumerable<string> endpoints)
    {
        var text = File.Exists(configPath) ? File.ReadAllText(configPath) : "";
        File.WriteAllText(configPath, ReplaceBlock(text, "endpoints", endpoints.Select(e => $"  - {e}\n")));
    }

    /// <summary>Replaces the top-level key and its indented lines (or appends them when the key is missing).</summary>
    private static string ReplaceBlock(string text, string key, IEnumerable<string> items)
    {
        var lines = text.Split('\n').ToList();
        if (lines.Count > 0 && lines[^1] == "") lines.RemoveAt(lines.Count - 1);
        var start = lines.FindIndex(l => l.StartsWith(key + ":"));
        var block = (key + ":\n" + string.Concat(items)).TrimEnd('\n').Split('\n');
        if (start < 0)
        {
            lines.AddRange(block);
        }
        else
        {
            var end = start + 1;
            while (end < lines.Count && (lines[end].StartsWith(' ') || lines[end].StartsWith('-') || lines[end].Trim() == "")) end++;
            while (end > start + 1 && lines[end - 1].Trim() == "") end--;
            lines.RemoveRange(start, end - start);
            lines.InsertRange(start, block);
        }
        return string.Join('\n', lines) + "\n";
    }
}
