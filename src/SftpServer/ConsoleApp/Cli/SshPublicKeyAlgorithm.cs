/*
 * SSH public key algorithms, including ECDSA with 256, 384 or 521-bit curves.
 */
using System.Reflection;

namespace Rebex.SftpServer.ConsoleApp.Cli
{
	[Obfuscation]
	public enum SshPublicKeyAlgorithm
	{
		Rsa,
		Dsa,
		Dss,
		Ecdsa,
		Ecdsa256,
		Ecdsa384,
		Ecdsa521,
		Ed25519
	}
}
