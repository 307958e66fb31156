namespace Rebex.SftpServer.WebConfig;

using FluentValidation;
using Rebex.SftpServer.Config;

/// <summary>
/// webconfig.yaml: where the web administration listens, as "address:port" entries.
/// </summary>
public class WebConfiguration
{
    public string[] Endpoints { get; set; } = ["localhost:8880"];

    public static WebConfiguration LoadOrDefault(string path)
        => File.Exists(path) ? KeyValueBasedConfig.Deserialize<WebConfiguration>(File.ReadAllText(path)) ?? new() : new();

    public void PrintListeningEndpoints()
    {
        foreach (var endpoint in Endpoints)
            Output.Terminal.WriteLine($"Web administration listens on http://{endpoint}/");
    }
}

public class WebConfigurationValidator : AbstractValidator<WebConfiguration>
{
    public WebConfigurationValidator()
    {
        RuleFor(c => c.Endpoints).NotEmpty();
        RuleForEach(c => c.Endpoints).Must(BeEndpoint).WithMessage("'{PropertyValue}' is not an address:port endpoint.");
    }

    private static bool BeEndpoint(string? endpoint)
    {
        var colon = endpoint?.LastIndexOf(':') ?? -1;
        return colon > 0 && ushort.TryParse(endpoint![(colon + 1)..], out var port) && port > 0;
    }
}
