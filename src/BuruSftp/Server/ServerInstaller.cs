using burusftp;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Rebex.SftpServer.Terminal;

namespace Rebex.BuruSftp
{
    /// <summary>Registers what `run` builds the servers from: configurators, login and permission callbacks, event logs.</summary>
    public class ServerInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(
                Component.For<BuruServiceHostBase>().ImplementedBy<BuruServiceHost>().LifestyleTransient(),
                Component.For<MainConfigurator>().LifestyleTransient(),
                Component.For<FtpServerConfigurator>().LifestyleTransient(),
                Component.For<SshServerConfigurator>().UsingFactoryMethod(k => new SshServerConfigurator(
                    k.Resolve<ClientTracker>(), k.Resolve<FileSystemProviderFactory>(), k.Resolve<IServerFactory>(),
                    k.HasComponent(typeof(IShell)) ? k.Resolve<IShell>() : null, k.Resolve<UserAuthorization>(),
                    k.Resolve<IPermissions>(), k.Resolve<ShellPolicy>(), k.Resolve<BuruSftpConfiguration>())).LifestyleTransient(),
                Component.For<ServerEventListener>().LifestyleSingleton(),
                Component.For<SubsystemEventService>().LifestyleSingleton(),
                Component.For<ClientTracker>().LifestyleSingleton(),
                Component.For<IServerFactory>().ImplementedBy<ServerFactory>().LifestyleSingleton(),
                Component.For<FileSystemProviderFactory>().LifestyleSingleton(),
                Component.For<UserAuthorization, IAuthorization>().ImplementedBy<UserAuthorization>().LifestyleSingleton(),
                Component.For<IPermissions>().ImplementedBy<UserPermissions>().LifestyleSingleton());
        }
    }
}
