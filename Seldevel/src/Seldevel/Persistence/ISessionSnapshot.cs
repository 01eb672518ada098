/*
 * Exposes a session's ID and persistence mode read-only, while its state stays writable.
 */
namespace Seldevel.Persistence
{
    public interface ISessionSnapshot
    {
        string SessionID { get; }
        SessionPersistenceMode PersistenceMode { get; }
        SessionState State { get; set; }
    }
}
