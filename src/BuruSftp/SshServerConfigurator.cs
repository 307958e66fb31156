/*
 * Builds one SSH server per configured binding. Load checks each configured algorithm list against
 * the blocked-algorithm policy, loads host keys from the identity files, resolves binding
 * endpoints and installs the terminal authentication provider. For each binding it then creates a
 * server, applies algorithm and session settings, adds the host keys, maps the enabled protocols
 * onto the endpoints and attaches one shared set of authorization callbacks. When a shell starts,
 * the user's terminal policy, or the configured default, selects either a virtual shell from the
 * provider factory or a terminal session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Rebex.BuruSftp.Common.Data;
using Rebex.Net;
using Rebex.Net.Servers;
using Rebex.SftpServer.Terminal;
using Serilog;

namespace burusftp
{
    public class SshServerConfigurator : ServerConfigurator
    {
        private readonly ClientTracker _clientTracker;
        private readonly FileSystemProviderFactory _providerFactory;
        private readonly IServerFactory _serverFactory;
        private readonly IShell? _shell;
        private readonly UserAuthorization _authorization;
        private readonly IPermissions _permissions;
        private readonly ShellPolicy _shellPolicy;
        private readonly BuruSftpConfiguration _options;

        public SshServerConfigurator(
            ClientTracker clientTracker, FileSystemProviderFactory providerFactory, IServerFactory serverFactory,
            IShell? shell, UserAuthorization authorization, IPermissions permissions, ShellPolicy shellPolicy,
            BuruSftpConfiguration options)
        {
            _clientTracker = clientTracker;
            _providerFactory = providerFactory;
            _serverFactory = serverFactory;
            _shell = shell;
            _authorization = authorization;
            _permissions = permissions;
            _shellPolicy = shellPolicy;
            _options = options;
        }

        /// <summary>
        /// Algorithm checks, key loading and binding resolution all run before any server is
        /// created, so an empty algorithm list or a missing key throws before a server exists. The
        /// same key pairs and callbacks instance are shared by every server built in the loop.
        /// </summary>
        public override async Task<FileServer[]> Load()
        {
            CheckAlgorithms(_options.SftpServerConfig.Encryption, "encryption", AlgorithmSuites.Encryption);
            CheckAlgorithms(_options.SftpServerConfig.HostKey, "host key", AlgorithmSuites.HostKey);
            CheckAlgorithms(_options.SftpServerConfig.Kex, "kex", AlgorithmSuites.Kex);
            CheckAlgorithms(_options.SftpServerConfig.Mac, "mac", AlgorithmSuites.Mac);
            var keyPairs = LoadServerKeys(_options.IdentityFiles!);
            var bindings = await ResolveBindings(_options.SshBindings!).ConfigureAwait(false);
            var servers = new List<FileServer>();
            
            var provider = new FileSystemProviderAuthorizationCallbacks(new IPAddressFilter(_options.IPFiltering.Check), _providerFactory, _authorization, _permissions);
            
            // TerminalAuthentication.Provider is a single static hook, so it is set once here
            // rather than per server.
            SetupTerminalProvider();
            
            foreach (var binding in bindings)
            {
                var server = CreateServer(_serverFactory);
                SetupServer(server, binding, keyPairs);
                HandleProvider(provider, _clientTracker, server);
                servers.Add(server);
            }

            return servers.ToArray();
        }

        internal static async Task<ResolvedBinding[]> ResolveBindings(SshBindingConfig[] bindings)
        {
            // An empty binding list only prints an error and does not stop execution; with no
            // bindings the loop in Load creates no server.
            if (bindings.Length == 0)
                AppConsole.Out.Error("No SSH/SFTP bindings set.");

            var endPoints = await HostEndpointResolver.ResolveEndpoints(bindings
                .Select(e => e.Endpoint)).ConfigureAwait(false);
            // Zip pairs bindings with endpoints by position and stops at the shorter sequence, so
            // a binding without a matching resolved endpoint is dropped.
            return bindings.Zip(endPoints, (s, ep) => new ResolvedBinding(ep, s.Shell, s.Sftp, s.Tunneling)).ToArray();
        }

        /// <summary>
        /// Throws on a null or empty list. Algorithms found in the policy's blocked set for "__ALL"
        /// only produce a warning and are not removed.
        /// </summary>
        internal static void CheckAlgorithms(
            string[] algorithms, string family, Rebex.BuruSftp.Shared.Service.IReadOnlyAlgorithmSuite policy)
        {
            ArgumentNullException.ThrowIfNull(algorithms, nameof(algorithms));
                
            if (algorithms.Length == 0) 
                throw new ArgumentException("Algorithms must contain at least one element.", nameof(algorithms));
            
            Log.Debug("SSH " + family + " algs: {Algorithms}", algorithms);
            
            var weakAlgorithms = algorithms.Intersect(policy.GetBlocked("__ALL"));
            foreach (var weakAlgorithm in weakAlgorithms) 
                Log.Warning("SSH " + family + " algorithm '{Algorithm}' is not considered secure!", weakAlgorithm);
        }

        private void SetupServer(FileServer sshServer, ResolvedBinding binding, KeyPairs keyPairs)
        {
            // Algorithms and common settings are applied before the host keys and listen endpoints
            // are attached to the server.
            SetAlgorithms(_options.SftpServerConfig, sshServer.Settings.SshParameters);
            SetCommonSettings(_options.SftpServerConfig, sshServer.Settings);
            AddHostKeys(keyPairs, sshServer.Keys);
            SetupMultiProtocolListen(binding, sshServer);
            sshServer.ShellStarting += OnShellStarting;
        }

        private void OnShellStarting(object? sender, ShellStartingEventArgs e)
        {
            var context = (ExecutionContext)e.Context;
            ShellType? shellType = context.Policies.Terminal.Type;
            // The user's policy type wins when set; otherwise the configured default applies. For
            // example, a null policy type with a configured default of OS compares OS with
            // Virtual, fails, and calls TerminalSession.Attach.
            var isVirtual = shellType.GetValueOrDefault(_options.Terminal.Type.GetValueOrDefault()) == ShellType.Virtual;
            if (isVirtual)
                _providerFactory.PrepareShell((FileServer)sender!, e, (ExecutionContext)e.Context);
            else
                TerminalSession.Attach(e, context);
        }

        internal static KeyPairs LoadServerKeys(string[] filenames)
        {
            // Keys from all identity files are flattened into one sequence. The first key that
            // KeyPairs rejects throws with that key's file path and the returned error, and no
            // later key is added.
            var keys = filenames.Select(KeyLoader.LoadFile).SelectMany(f => f.Keys).ToArray();
            var keyPairs = new KeyPairs();
            foreach (var entry in keys)
            {
                if (!keyPairs.Add(entry.Key, out var error))
                {
                    throw new InvalidOperationException($"Unable to add key {entry.Path}: {error}");
                }
                else
                {
                    Log.Information("Using key {Key:l} from {Location:l}.", entry.Key.Enquote(true), entry.Path);
                }
            }

            if (keyPairs.Pairs.Count == 0)
            {
                Log.Error("No SSH server keys found - unable to start the server. Check 'keys' section in {config}.", "config/config.yaml");
                Log.Error("You can use {command:l} to generate default set of private keys", "burusftp.exe keygen --all");
                throw new InvalidOperationException("No SSH server keys found.");
            }
            return keyPairs;
        }
        /// <summary>
        /// Appends every loaded pair to the server's collection without clearing what it already
        /// holds.
        /// </summary>
        internal void AddHostKeys(KeyPairs keyPairs, ICollection<ServerKeyPair> hostKeys)
        {
            foreach (var hostKey in keyPairs.Pairs)
            {
                hostKeys.Add(hostKey);
            }
        }

        /// <summary>
        /// Matches the delegate assigned to TerminalAuthentication.Provider. An Ok result sets
        /// policy and leaves message null; an Err result sets message and leaves policy null. The
        /// return value is IsOk.
        /// </summary>
        private bool AuthenticationPolicy(HostCredentials credentials, UserPassword password,
            out IAuthenticationPolicy policy, out string message)
        {
            var context = (ExecutionContext)credentials;
            var policyResult = _shell!.GetAuthenticationPolicy(context.Policies, context.KnownPassword);
            var mapped = policyResult.Map(p => p.ToAuthenticationPolicy());
            policy = mapped.Unwrap((ShellAuthenticationPolicy?)null)!;
            message = mapped.UnwrapErr((string?)null)!;
            return mapped.IsOk;
        }

        private void SetupTerminalProvider()
        {
            TerminalAuthentication.Provider = AuthenticationPolicy;
            
            // if default shell type is OS, check that the policy allows it
            if (_options.Terminal.Type.GetValueOrDefault() == ShellType.OS)
            {
                // A disallowed system account only logs an error; startup continues.
                if (!_shellPolicy.AllowSystemAccount(null))
                {
                    Log.Error("Default shell type is set to '{TerminalValue}' but " +
                              "current policy does not allow starting a terminal shell " +
                              "for unimpersonated users. Either use non-SYSTEM user (preferred) " +
                              "for the service process or enable '{ConfigurationKey:L}' in the configuration file.",
                        Csv.EscapeValue("Terminal"), "sshShell.allowSystemAccount");
                }
            }
        }

        internal static void SetupMultiProtocolListen(ResolvedBinding binding, FileServer fileServer)
        {
            // Each flag is mapped independently, so a binding with all three false puts no
            // protocol on its endpoints.
            if (binding.Shell)
                HostEndpointResolver.MapProtocol(binding.EndPoints, fileServer, FileServerProtocol.Shell);

            if (binding.Sftp)
                HostEndpointResolver.MapProtocol(binding.EndPoints, fileServer, FileServerProtocol.Sftp);

            if (binding.Tunneling)
                HostEndpointResolver.MapProtocol(binding.EndPoints, fileServer, FileServerProtocol.Tunneling);
        }

        internal static void SetAlgorithms(IServerConfig config, SshServerParameters parameters)
        {
            // use everything possible, then apply the configured algorithms
            parameters.EncryptionAlgorithms = SshEncryptionAlgorithm.Any;
            // The first argument is the family label; the configured names are passed to the
            // setter after any unsupported ones are reported.
            CheckAlgorithms
                ("encryption", config.Encryption, SshServerParameters.GetSupportedEncryptionAlgorithms(),
                    parameters.SetEncryptionAlgorithms);

            parameters.HostKeyAlgorithms = SshHostKeyAlgorithm.Any;
            CheckAlgorithms
                ("host key", config.HostKey, SshServerParameters.GetSupportedHostKeyAlgorithms(),
                    parameters.SetHostKeyAlgorithms);

            // The Diffie-Hellman key size cap is set before the key exchange list is applied.
            parameters.MaximumDiffieHellmanKeySize = 8192;
            parameters.KeyExchangeAlgorithms = SshKeyExchangeAlgorithm.Any;
            CheckAlgorithms
                ("kex", config.Kex, SshServerParameters.GetSupportedKexAlgorithms(),
                    parameters.SetKexAlgorithms);

            parameters.MacAlgorithms = SshMacAlgorithm.Any;
            CheckAlgorithms
                ("mac", config.Mac, SshServerParameters.GetSupportedMacAlgorithms(),
                    parameters.SetMacAlgorithms);
        }

        internal static void SetCommonSettings(IServerConfig config, ServerSettings server)
        {
            // PipelineRequests from the configuration is written to Features unchanged.
            server.Features = config.PipelineRequests;

            const int keepAliveInterval = 180;
            server.KeepAliveInterval = keepAliveInterval;

            // SoftwareVersion is written by field name through ReflectionUtil rather than through
            // a property, and only when configured.
            if (config.SoftwareVersion is not null)
                ReflectionUtil.SetField(server.SshParameters, "SoftwareVersion", config.SoftwareVersion);

            var ban = config.Banner;
            // A null, empty or whitespace banner leaves the server's existing banner untouched.
            if (!string.IsNullOrWhiteSpace(ban))
            {
                server.Banner = ban;
            }

            // Both timeouts are truncated to whole seconds: 90.7 seconds becomes 90, and a
            // one-hour rekey interval becomes 3600. TimeSpan.MaxValue becomes -1 instead of being
            // converted.
            server.SessionTimeout = (int)config.Timeout.TotalSeconds;
            server.RekeyTimeout = config.RekeyInterval == TimeSpan.MaxValue ? -1 : (int)config.RekeyInterval.TotalSeconds;
            server.RekeyDataThreshold = config.RekeyDataThreshold;

            // Passing false to UTF8Encoding leaves out the byte-order mark.
            var utf8 = new System.Text.UTF8Encoding(false);
            server.AuthenticationEncoding = utf8;
            server.CommandEncoding = utf8;
        }

        internal static void CheckAlgorithms(string family, string[] configured, string[] supported, Action<string[]> apply)
        {
            // Except is a set difference, so a name listed twice is reported once. The whole
            // configured list, unsupported names included, is still passed to apply.
            var unsupported = configured.Except(supported).ToArray();
            if (unsupported.Length != 0)
            {
                foreach (var algorithm in unsupported)
                    AppConsole.Out.Warning($"SSH {family} algorithm [s]{algorithm}[/] is not supported on this platform and will be ignored.");
            }

            apply(configured);
        }
    }
}
