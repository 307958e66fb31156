// Stands in for the library's namespace Rebex.Security.Certificates, which project files import; the project uses
// none of its members, so it holds only this marker.
namespace Rebex.Security.Certificates;

public static class CertificateNamespace
{
}
