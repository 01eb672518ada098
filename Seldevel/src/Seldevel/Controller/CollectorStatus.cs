/*
 * A collector's status; MagHubService turns Closed into a close message for the hub.
 */
namespace Seldevel.Controller
{
    public enum CollectorStatus
    {
        Running,
        Paused,
        Closed,
    }
}
