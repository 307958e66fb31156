namespace Rebex.SftpServer.Config;

using Castle.Facilities.TypedFactory;
using Castle.MicroKernel;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.Resolvers.SpecializedResolvers;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using FluentValidation;
using Rebex.BuruSftp;
using Rebex.BuruSftp.BuruPostInstaller;
using Rebex.SftpServer.ConsoleApp.Cli;
using Rebex.SftpServer.ConsoleApp.Options;
using Rebex.SftpServer.ConsoleApp.Setup;
using Rebex.SftpServer.Licensing;
using Rebex.SftpServer.Terminal;
using Rebex.SftpServer.Users;

public static class ContainerExtensions
{
    /// <summary>
    /// Lets components take Func&lt;T&gt; factories and arrays of every registered implementation.
    /// </summary>
    public static IWindsorContainer Prepare(IWindsorContainer container)
    {
        if (!container.Kernel.GetFacilities().OfType<TypedFactoryFacility>().Any())
        {
            container.AddFacility<TypedFactoryFacility>();
            container.Kernel.Resolver.AddSubResolver(new CollectionResolver(container.Kernel, true));
        }

        return container;
    }

    public static T GetRequired<T>(IKernel kernel) => kernel.ResolveRequired<T>();

    public static T ResolveRequired<T>(this IKernel kernel)
        => kernel.Resolve<T>() ?? throw new InvalidOperationException($"Service {typeof(T).Name} is not available.");

    public static T ResolvePath<T>(this IKernel kernel, string name) => kernel.Resolve<T>(name);

    public static ComponentRegistration<T> UsingAsyncFactoryMethod<T>(this ComponentRegistration<T> registration, Func<Task<T>> factory)
        where T : class
        => registration.UsingFactoryMethod(_ => factory().GetAwaiter().GetResult());

    /// <summary>
    /// The services every command and the first-run setup share.
    /// </summary>
    public static IWindsorContainer AddCommonServices(this IWindsorContainer container)
    {
        Prepare(container);
        container.Register(
            Component.For<BuruSftpConfiguration, RuntimeConfigOptions>().UsingFactoryMethod(() => KeyValueBasedConfig.Load(AppDataPath.ConfigPath)).LifestyleSingleton(),
            Component.For<ConsoleCfg>().LifestyleTransient(),

            Component.For<UserDatabase, IUserDatabase>().UsingFactoryMethod(() => new UserDatabase(AppDataPath.UserDatabasePath)).LifestyleSingleton(),
            Component.For<UserRepository>().LifestyleSingleton(),
            Component.For<IUserManager>().ImplementedBy<UserManager>().LifestyleSingleton(),
            Component.For<IValidator<User>>().ImplementedBy<UserValidator>().LifestyleSingleton(),
            Component.For<IUserLockoutService>().ImplementedBy<UserLockoutService>().LifestyleSingleton(),
            Component.For<UserOptions>().LifestyleTransient(),
            Component.For<UserVirtualPathsCliHandler>().LifestyleTransient(),
            Component.For<FeatureDescription>().LifestyleSingleton(),
            Component.For<SftpRuntimeServiceOverview>().Instance(new SftpRuntimeServiceOverview(null)),
            Component.For<IFileServicesOverview>().Instance(new FileServicesOverview(null)),

            Component.For<AppLicenseResult>().LifestyleTransient(),
            Component.For<ILicenseProvider>().ImplementedBy<LicenseProvider>().LifestyleSingleton(),
            Component.For<LicenseManager>().LifestyleTransient(),

            Component.For<ServiceControlHandler>().Named("RebexBuruSftp").UsingFactoryMethod(() => new ServiceControlHandler(ServiceNames.Sftp, "BuruSftpServer", ServiceArguments.Run)).LifestyleTransient(),
            Component.For<ServiceControlHandler>().Named("RebexBuruSftpWA").UsingFactoryMethod(() => new ServiceControlHandler(ServiceNames.WebAdmin, "BuruWebAdministration", ServiceArguments.Run)).LifestyleTransient(),
            Component.For<InteractiveInstaller>().DependsOn(Dependency.OnComponent("buruSvcInstallHandler", "RebexBuruSftp"), Dependency.OnComponent("buruwaSvcInstallHandler", "RebexBuruSftpWA")).LifestyleTransient(),
            Component.For<UserInstallerCliHandler>().DependsOn(Dependency.OnComponent("buruSvcInstallHandler", "RebexBuruSftp"), Dependency.OnComponent("buruwaSvcInstallHandler", "RebexBuruSftpWA")).LifestyleTransient(),
            Component.For<UninstallHandler>().LifestyleTransient(),

            Component.For<ISubsystemEventListener>().UsingFactoryMethod(k => k.Resolve<BuruSftpConfiguration>().Terminal is { Aliases: true } terminal
                ? RemoteCommandExecutor.CreateFrom(AppDataPath.ResolvePath(terminal.AliasesFile))
                : (ISubsystemEventListener)new WindowsExecutor()).LifestyleSingleton(),
            Component.For<IShell>().ImplementedBy<OsShell>().LifestyleSingleton(),
            Component.For<IProcessAuthenticationHandler>().ImplementedBy<Rebex.Sftp.AuthenticationHandler>().LifestyleSingleton(),
            Component.For<DefaultSettings>().LifestyleSingleton(),
            Component.For<ProcessCreationPolicy>().LifestyleSingleton(),
            Component.For<ShellPolicy>().LifestyleSingleton()
        );
        container.Install(new ServerInstaller());
        return container;
    }
}

public static class ContainerInstallation
{
    public static IWindsorContainer Install(IWindsorContainer container, IWindsorInstaller installer) => container.Install(installer);
}

/// <summary>
/// The container of first-run setup: the common services the commands use.
/// </summary>
public class ApplicationInstaller : IWindsorInstaller
{
    public void Install(IWindsorContainer container, IConfigurationStore store) => container.AddCommonServices();
}
