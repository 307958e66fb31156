namespace Rebex.SftpServer.Config;

using Rebex.SftpServer.ConsoleApp;

// Services the console tool registers for the configuration schema tooling; no command resolves them yet.

public interface IConfigurationFile
{
    string Path { get; }
}

public record ConfigurationFile(string Path) : IConfigurationFile
{
    public static Task<IConfigurationFile> LoadAsync(string path, bool mustExist, bool readOnly)
        => Task.FromResult<IConfigurationFile>(new ConfigurationFile(path));
}

public interface IConfigurationContext
{
    IConfigurationFile ConfigurationProvider { get; }
}

public interface IRuntimeConfigurationProvider
{
    RuntimeConfiguration GetConfiguration();
}

public record RuntimeOptions;

public record RuntimeConfiguration(RuntimeOptions Options);

public record RuntimeConfigurationProvider(IConfigurationFile File) : IRuntimeConfigurationProvider
{
    public RuntimeConfiguration GetConfiguration() => new(new RuntimeOptions());
}

public record JsonSchema;

public interface ISchemaValidator;

public record SchemaValidator : ISchemaValidator;

public record RuntimeConfigurationLoader(JsonSchema ServerSchema, JsonSchema WebAdminSchema, ConsoleAppVerbHandler Handler, ISchemaValidator Validator);

public record RuntimeConfigurationValidator(JsonSchema ServerSchema, JsonSchema WebAdminSchema);

public interface IRuntimeSchemaDataProvider;

public record RuntimeSchemaDataProvider : IRuntimeSchemaDataProvider;

public record SchemaGenerator(IUserDatabase Users, IRuntimeSchemaDataProvider Data, RuntimeConfigurationProvider Configuration, ValidationStrictness Behavior);

public record DocumentationGenerator;

public record ConfigTemplateBuilder;

public record RuntimeContentRegistry;

public record HostFingerprintLoader;

public record ProtectedDirectoryLoader;

public abstract record AliasDatabase;

public record EmptyAliasDatabase : AliasDatabase;

public record JsonFileAliasDatabase(string Path) : AliasDatabase
{
    public static AliasDatabase Load(string path) => new JsonFileAliasDatabase(path);
}
