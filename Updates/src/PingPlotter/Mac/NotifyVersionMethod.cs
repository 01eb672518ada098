/*
 * Three choices for update notices: normal, next version, or never.
 */
namespace PingPlotter.Mac
{
    public enum NotifyVersionMethod
    {
        Normal,
        NextVersion,
        Never,
    }
}
