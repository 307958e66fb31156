/*
 * Wires the console server's services into a Castle Windsor container. Create adds the common
 * services first, so registrations marked OnlyNewServices yield to any service already registered
 * for the same contract. The bootstrap instance is registered itself and supplies the
 * configuration loader. Most other components are built by factory methods that resolve their
 * dependencies, such as schemas and runtime config options, when first resolved. Runtime state
 * lives in one StateHolder that starts from RuntimeState.Default.
 */
namespace Rebex.SftpServer.ConsoleApp;

using Castle.MicroKernel.Registration;
using Castle.Windsor;

public static class RegistrationExtensions
{
    public static IWindsorContainer AddViaBusinessLogic(this IWindsorContainer container, AppBootstrap bootstrap)
    {
        // Registrations with no explicit lifestyle, such as ConsoleAppVerbHandler, SchemaValidator
        // and AliasDatabase, take Windsor's default singleton lifestyle, so their factory runs
        // once per container. The alias database checks for its file at that first resolve and
        // falls back to an empty database if the file is missing. RuntimeState is transient, so
        // each resolve returns whatever snapshot the holder has at that moment.
        container.Register(
            Component.For<RuntimeContentRegistry>().LifestyleSingleton(),

            Component.For<AppBootstrap>().Instance(bootstrap),
            Component.For<IConfigurationLoader>().LifestyleSingleton().UsingFactoryMethod(k => k.ResolveRequired<AppBootstrap>().ConfigurationLoader),
            Component.For<RuntimeConfigurationProvider>().UsingFactoryMethod(k => new RuntimeConfigurationProvider(k.Resolve<IConfigurationContext>().ConfigurationProvider)).LifestyleTransient(),
            Component.For<ConsoleAppVerbHandler>(),
            Component.For<RuntimeConfigurationLoader>().UsingFactoryMethod(k => new RuntimeConfigurationLoader(k.ResolvePath<JsonSchema>("RebexBuruSftp"), k.ResolvePath<JsonSchema>("RebexBuruSftpWA"), k.ResolveRequired<ConsoleAppVerbHandler>(), k.ResolveRequired<ISchemaValidator>())),
            Component.For<RuntimeConfigurationValidator>().UsingFactoryMethod(k => new RuntimeConfigurationValidator(k.ResolvePath<JsonSchema>("RebexBuruSftp"), k.ResolvePath<JsonSchema>("RebexBuruSftpWA"))),
            Component.For<SchemaValidator>(),
            Component.For<DocumentationGenerator>().LifestyleSingleton(),
            Component.For<RuntimeOptions>().UsingFactoryMethod(k => k.Resolve<IRuntimeConfigurationProvider>().GetConfiguration().Options),
            Component.For<ConfigTemplateBuilder>().LifestyleSingleton(),
            Component.For<SchemaGenerator>().LifestyleSingleton().UsingFactoryMethod(k => new SchemaGenerator(k.Resolve<IUserDatabase>(), k.Resolve<IRuntimeSchemaDataProvider>(), k.Resolve<RuntimeConfigurationProvider>(), k.Resolve<RuntimeConfigOptions>().Schema.Behavior)),

            Component.For<IConfigurationFile>().UsingAsyncFactoryMethod(() => ConfigurationFile.LoadAsync(CommonConstants.ConfigurationFullPath, false, true)).OnlyNewServices().LifestyleSingleton(),
            Component.For<RuntimeContentLoader>().LifestyleTransient(),
            Component.For<RuntimeSchemaDataProvider>().LifestyleTransient(),
            Component.For<HostFingerprintLoader>().LifestyleTransient(),
            Component.For<ProtectedDirectoryLoader>().LifestyleTransient(),

            Component.For<IUserDatabaseValidator>().UsingFactoryMethod(k => new UserDatabaseValidator(k.Resolve<RuntimeConfigOptions>().UserDatabase.ValidationMode, ValidationStrictness.Default)).OnlyNewServices().LifestyleTransient(),
            Component.For<AliasDatabase>().UsingFactoryMethod<AliasDatabase>(_ =>
                File.Exists(CommonConstants.AliasDatabaseFullPath)
                    ? JsonFileAliasDatabase.Load(CommonConstants.AliasDatabaseFullPath)
                    : new EmptyAliasDatabase()),
            Component.For<IUserDatabaseLoader>().UsingFactoryMethod(k => new UserDatabaseLoader(k.Resolve<RuntimeConfigOptions>().UserDatabase, k.Resolve<IUserDatabaseValidator>())).LifestyleSingleton(),
            Component.For<StateHolder<RuntimeState>>().Instance(new StateHolder<RuntimeState>(RuntimeState.Default, null)).LifestyleSingleton(),
            Component.For<RuntimeState>().UsingFactoryMethod(k => k.Resolve<StateHolder<RuntimeState>>().Current).LifestyleTransient()
        );

        return container;
    }

    public static WindsorContainer Create(AppBootstrap bootstrap)
    {
        // The cast relies on the container returned by the chain being the WindsorContainer
        // created here.
        return (WindsorContainer)new WindsorContainer().AddCommonServices().AddViaBusinessLogic(bootstrap);
    }
}
