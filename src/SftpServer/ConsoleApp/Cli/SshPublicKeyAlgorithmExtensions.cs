/*
 * Checks whether a server host key matches a public key algorithm chosen on the command line.
 */
using Rebex.Net;
using System;

namespace Rebex.SftpServer.ConsoleApp.Cli
{
	public static class SshPublicKeyAlgorithmExtensions
	{
		public static bool IsEqual(this HostKeyInfo hostKey, SshPublicKeyAlgorithm publicKeyAlgorithm)
		{
			var hostKeyAlgorithm = hostKey.Algorithm;
			// Dsa and Dss both match DSS keys. The generic Ecdsa matches any of the three NIST
			// curves, while Ecdsa256, Ecdsa384 and Ecdsa521 each match exactly one curve. Any
			// algorithm not listed here throws ArgumentException.
			return publicKeyAlgorithm switch
			{
				SshPublicKeyAlgorithm.Rsa => hostKeyAlgorithm == SshHostKeyAlgorithm.RSA,
				SshPublicKeyAlgorithm.Dsa => hostKeyAlgorithm == SshHostKeyAlgorithm.DSS,
				SshPublicKeyAlgorithm.Dss => hostKeyAlgorithm == SshHostKeyAlgorithm.DSS,
				SshPublicKeyAlgorithm.Ed25519 => hostKeyAlgorithm == SshHostKeyAlgorithm.ED25519,
				SshPublicKeyAlgorithm.Ecdsa => hostKeyAlgorithm
					is SshHostKeyAlgorithm.ECDsaNistP256 or SshHostKeyAlgorithm.ECDsaNistP384 or SshHostKeyAlgorithm.ECDsaNistP521,
				SshPublicKeyAlgorithm.Ecdsa256 => hostKeyAlgorithm == SshHostKeyAlgorithm.ECDsaNistP256,
				SshPublicKeyAlgorithm.Ecdsa384 => hostKeyAlgorithm == SshHostKeyAlgorithm.ECDsaNistP384,
				SshPublicKeyAlgorithm.Ecdsa521 => hostKeyAlgorithm == SshHostKeyAlgorithm.ECDsaNistP521,
				_ => throw new ArgumentException()
			};
		}
	}
}
