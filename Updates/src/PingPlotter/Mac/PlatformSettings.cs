/*
 * Plain settable properties recording the version-check state and when to stop deferring a notice;
 * their defaults are DateTime.MinValue, null and Normal.
 */
using System;

namespace PingPlotter.Mac
{
    /// <summary>
    /// The app's own settings.
    /// </summary>
    public class PlatformSettings
    {
        public DateTime DelayVersionNotificationTill { get; set; }
        public string LastCheckedVersionNumber { get; set; }
        public DateTime LastVersionCheckDate { get; set; }
        public string LastVersioncheckResults { get; set; }
        public NotifyVersionMethod NotifyVersionMethod { get; set; }
    }
}
