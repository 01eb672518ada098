/*
 * Lifecycle states of a session, with Unknown as the default zero value.
 */
namespace Seldevel.Persistence
{
    public enum SessionState
    {
        Unknown,
        Active,
        Pause,
        Recording,
        Recorded,
    }
}
