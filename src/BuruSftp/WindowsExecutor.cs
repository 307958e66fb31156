/*
 * A session listener that leaves every session unchanged and needs no cleanup.
 */
namespace Rebex.BuruSftp
{
    public sealed class WindowsExecutor : ISubsystemEventListener
    {
        public void OnSession(Session session, SessionContext ctx)
        {
        }

        public void OnDisposed(SessionInfo session)
        {
        }
    }
}
