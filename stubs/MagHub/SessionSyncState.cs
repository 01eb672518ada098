// Stand-in for the cloud hub's shared library: the sync state the hub keeps per session.
namespace MagHubShared.SessionSyncState
{
    public class SentinelSessionSyncState
    {
        public long SentinelID { get; set; }
        public long SessionID { get; set; }
        public string SessionUniqueID { get; set; }
        public string OriginalTarget { get; set; }
        public bool IsLegacy { get; set; }
        public string UserFormedTitle { get; set; }
    }

    public class MagnetoSessionSyncState { }
}
