// Stand-in for Xamarin.Mac's Foundation user defaults, distributed notifications and process info.
// The defaults are kept in ~/Library/Preferences/NSGlobalDomain.json, so a run or a test can set them;
// a posted notification reaches the observers in this process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Foundation
{
    public class NSString : NSObject
    {
        private readonly string value;

        public NSString(string value)
        {
            this.value = value;
        }

        public static explicit operator NSString(string value) => new NSString(value);

        public override string ToString() => this.value;
    }

    public class NSUserDefaults : NSObject
    {
        private static readonly string Path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Preferences", "NSGlobalDomain.json");

        public static NSUserDefaults StandardUserDefaults { get; } = new NSUserDefaults();

        private static Dictionary<string, string> Read()
        {
            return File.Exists(Path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path)) : new Dictionary<string, string>();
        }

        public string StringForKey(string defaultName)
        {
            return Read().TryGetValue(defaultName, out string value) ? value : null;
        }

        public void SetString(string value, string defaultName)
        {
            Dictionary<string, string> values = Read();
            if (value == null) values.Remove(defaultName);
            else values[defaultName] = value;
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
            File.WriteAllText(Path, JsonSerializer.Serialize(values));
        }
    }

    public class NSNotificationCenter : NSObject
    {
        private readonly List<(string Name, Action<NSNotification> Notify)> observers = new List<(string, Action<NSNotification>)>();

        public NSObject AddObserver(NSString aName, Action<NSNotification> notify)
        {
            lock (this.observers) this.observers.Add((aName.ToString(), notify));
            return new NSObject();
        }

        public void PostNotificationName(string aName, NSObject anObject)
        {
            List<Action<NSNotification>> notified = new List<Action<NSNotification>>();
            lock (this.observers) foreach (var observer in this.observers) if (observer.Name == aName) notified.Add(observer.Notify);
            // Each observer gets a notification with no name or object, and anObject is ignored,
            // unlike Foundation, where the notification carries both.
            foreach (Action<NSNotification> notify in notified) notify(new NSNotification());
        }
    }

    /// <summary>
    /// Inherits the in-process delivery, so observers run at once on the posting thread. macOS
    /// delivers distributed notifications through the observer's run loop, to other processes as
    /// well.
    /// </summary>
    public class NSDistributedNotificationCenter : NSNotificationCenter
    {
        private static readonly NSDistributedNotificationCenter DefaultCenter = new NSDistributedNotificationCenter();

        public static NSDistributedNotificationCenter GetDefaultCenter() => DefaultCenter;
    }

    public struct NSOperatingSystemVersion
    {
        public NSOperatingSystemVersion(nint major, nint minor, nint patchVersion)
        {
            this.Major = major;
            this.Minor = minor;
            this.PatchVersion = patchVersion;
        }

        public nint Major, Minor, PatchVersion;
    }

    /// <summary>
    /// Reports itself as macOS 14.0.
    /// </summary>
    public class NSProcessInfo : NSObject
    {
        public static NSProcessInfo ProcessInfo { get; } = new NSProcessInfo();

        public NSOperatingSystemVersion OperatingSystemVersion { get; } = new NSOperatingSystemVersion(14, 0, 0);

        public bool IsOperatingSystemAtLeastVersion(NSOperatingSystemVersion version)
        {
            return (this.OperatingSystemVersion.Major, this.OperatingSystemVersion.Minor, this.OperatingSystemVersion.PatchVersion).CompareTo((version.Major, version.Minor, version.PatchVersion)) >= 0;
        }
    }
}
