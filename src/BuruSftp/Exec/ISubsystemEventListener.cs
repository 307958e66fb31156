namespace Rebex.BuruSftp
{
    /// <summary>
    /// Called for every SSH session: <see cref="OnSession"/> when a request reaches it, <see cref="OnDisposed"/> when it ends.
    /// </summary>
    public interface ISubsystemEventListener
    {
        void OnSession(Session session, SessionContext ctx);

        void OnDisposed(SessionInfo session);
    }

    public static class ArrayHelper
    {
        public static T[] Prepend<T>(T[]? array, T first)
        {
            var result = new T[(array?.Length ?? 0) + 1];
            result[0] = first;
            array?.CopyTo(result, 1);
            return result;
        }
    }
}
