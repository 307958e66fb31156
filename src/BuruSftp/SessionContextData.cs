/*
 * Immutable record pairing the accepted credential type with impersonation information.
 */
using Rebex.SftpServer.Users;

namespace Burusftp;

public record SessionContextData(CredentialType AcceptedCredentials, ImpersonationInfo ImpersonationData);
