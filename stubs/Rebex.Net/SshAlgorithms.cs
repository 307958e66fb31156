// Stands in for the SSH library's algorithm families (Rebex.Net): flag sets the server settings take; the names
// the transport really negotiates come from SshServerParameters (Microsoft.DevTunnels.Ssh algorithms).
namespace Rebex.Net;

[Flags]
public enum SshEncryptionAlgorithm { None = 0, AES = 1, Any = AES }

[Flags]
public enum SshHostKeyAlgorithm
{
    None = 0, RSA = 1, DSS = 2, ED25519 = 4, ECDsaNistP256 = 8, ECDsaNistP384 = 16, ECDsaNistP521 = 32,
    Any = RSA | DSS | ED25519 | ECDsaNistP256 | ECDsaNistP384 | ECDsaNistP521,
}

[Flags]
public enum SshKeyExchangeAlgorithm { None = 0, DiffieHellman = 1, ECDiffieHellman = 2, Any = DiffieHellman | ECDiffieHellman }

[Flags]
public enum SshMacAlgorithm { None = 0, SHA256 = 1, SHA512 = 2, Any = SHA256 | SHA512 }
