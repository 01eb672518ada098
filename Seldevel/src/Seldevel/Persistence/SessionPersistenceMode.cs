namespace Seldevel.Persistence
{
    /// <summary>
    /// Stored: kept by this program. AdHoc: recorded for the hub (a sentinel session).
    /// </summary>
    public enum SessionPersistenceMode
    {
        Stored,
        AdHoc,
    }
}
