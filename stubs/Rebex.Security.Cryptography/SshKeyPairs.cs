// Stands in for the library's key handling (Rebex.Security.Cryptography): turns a .NET RSA or ECDSA private key into
// the key pair Microsoft.DevTunnels.Ssh signs with; Ed25519 client keys are verified through BouncyCastle.
using System.Security.Cryptography;
using System.Text;
using Microsoft.DevTunnels.Ssh.Algorithms;
using Microsoft.DevTunnels.Ssh.IO;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Rebex.Security.Cryptography;

public static class SshKeyPairs
{
    public static IKeyPair FromPrivateKey(AsymmetricAlgorithm privateKey)
    {
        switch (privateKey)
        {
            case RSA rsa:
                var rsaPair = new SshRsaKeyPair();
                rsaPair.ImportParameters(rsa.ExportParameters(true));
                return rsaPair;
            case System.Security.Cryptography.ECDsa ec:
                var ecPair = new Microsoft.DevTunnels.Ssh.Algorithms.ECDsa.KeyPair();
                ecPair.ImportParameters(ec.ExportParameters(true));
                return ecPair;
            default:
                throw new NotSupportedException($"Host key type {privateKey.GetType().Name} is not supported.");
        }
    }

    /// <summary>An RSA key whose blob names the key type "ssh-rsa" (only signatures name rsa-sha2-256/512).</summary>
    private sealed class SshRsaKeyPair() : Rsa.KeyPair(null), IKeyPair
    {
        Microsoft.DevTunnels.Ssh.Buffer IKeyPair.GetPublicKeyBytes(string? algorithmName) => GetPublicKeyBytes(Rsa.KeyAlgorithmName);
    }
}

/// <summary>
/// A key algorithm as the transport checks client keys with it, recording the keys whose signature held: the transport
/// goes on to ask for the login of a signed request whose signature failed, so only a recorded key may log in. Under a
/// key-type name no host key has (a type the host-key list leaves out), it is never offered as a host key algorithm.
/// </summary>
public sealed class ClientKeyAlgorithm(PublicKeyAlgorithm algorithm, string keyAlgorithmName)
    : PublicKeyAlgorithm(algorithm.Name, keyAlgorithmName, algorithm.HashAlgorithmName)
{
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<IKeyPair, object> Verified = new();

    public static bool IsVerified(IKeyPair key) => Verified.TryGetValue(key, out _);

    public override IKeyPair CreateKeyPair() => algorithm.CreateKeyPair();
    public override IKeyPair GenerateKeyPair(int? keySizeInBits) => throw new NotSupportedException();
    public override ISigner CreateSigner(IKeyPair keyPair) => algorithm.CreateSigner(keyPair);
    public override IVerifier CreateVerifier(IKeyPair keyPair) => new Recording(algorithm.CreateVerifier(keyPair), keyPair);

    private sealed class Recording(IVerifier verifier, IKeyPair key) : IVerifier
    {
        public int DigestLength => verifier.DigestLength;

        public bool Verify(Microsoft.DevTunnels.Ssh.Buffer data, Microsoft.DevTunnels.Ssh.Buffer signature)
        {
            var held = verifier.Verify(data, signature);
            if (held)
                Verified.AddOrUpdate(key, key);
            return held;
        }

        public void Dispose() => verifier.Dispose();
    }
}

/// <summary>Ed25519 client keys, verified through BouncyCastle; no Ed25519 host key is loaded, so never offered as one.</summary>
public sealed class Ed25519KeyAlgorithm() : PublicKeyAlgorithm("ssh-ed25519", "ssh-ed25519", "SHA512")
{
    public override IKeyPair CreateKeyPair() => new UnverifiableKeyAlgorithm.OpaqueKey(KeyAlgorithmName);
    public override IKeyPair GenerateKeyPair(int? keySizeInBits) => throw new NotSupportedException();
    public override ISigner CreateSigner(IKeyPair keyPair) => throw new NotSupportedException();
    public override IVerifier CreateVerifier(IKeyPair keyPair) => new Verifier(keyPair.GetPublicKeyBytes(null));

    private sealed class Verifier(Microsoft.DevTunnels.Ssh.Buffer keyBytes) : IVerifier
    {
        public int DigestLength => 64;

        public bool Verify(Microsoft.DevTunnels.Ssh.Buffer data, Microsoft.DevTunnels.Ssh.Buffer signature)
        {
            // The key blob: string "ssh-ed25519", string the 32-byte public key.
            var reader = new SshDataReader(keyBytes);
            reader.ReadString(Encoding.ASCII);
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(reader.ReadBinary().ToArray()));
            verifier.BlockUpdate(data.ToArray(), 0, data.Count);
            return verifier.VerifySignature(signature.ToArray());
        }

        public void Dispose() { }
    }
}

/// <summary>
/// A client key type the transport cannot verify (ssh-rsa with SHA-1, DSA): listed so that such a login
/// attempt is refused and the client may try its next key, rather than the connection failing. Its key-type name
/// differs from the real one, so it is never offered as a host key algorithm.
/// </summary>
public sealed class UnverifiableKeyAlgorithm(string name) : PublicKeyAlgorithm(name, name + "@unverified", "SHA256")
{
    public static readonly string[] Names = { "ssh-rsa", "ssh-dss", "sk-ssh-ed25519@openssh.com" };

    public override IKeyPair CreateKeyPair() => new OpaqueKey(KeyAlgorithmName);
    public override IKeyPair GenerateKeyPair(int? keySizeInBits) => throw new NotSupportedException();
    public override ISigner CreateSigner(IKeyPair keyPair) => throw new NotSupportedException();
    public override IVerifier CreateVerifier(IKeyPair keyPair) => new Refusing();

    internal sealed class OpaqueKey(string keyAlgorithmName) : IKeyPair
    {
        private Microsoft.DevTunnels.Ssh.Buffer _bytes;
        public string KeyAlgorithmName => keyAlgorithmName;
        public bool HasPrivateKey => false;
        public string? Comment { get; set; }
        public void SetPublicKeyBytes(Microsoft.DevTunnels.Ssh.Buffer keyBytes) => _bytes = keyBytes.Copy();
        public Microsoft.DevTunnels.Ssh.Buffer GetPublicKeyBytes(string? algorithmName) => _bytes;
        public void Dispose() { }
    }

    private sealed class Refusing : IVerifier
    {
        public int DigestLength => 32;
        public bool Verify(Microsoft.DevTunnels.Ssh.Buffer data, Microsoft.DevTunnels.Ssh.Buffer signature) => false;
        public void Dispose() { }
    }
}
