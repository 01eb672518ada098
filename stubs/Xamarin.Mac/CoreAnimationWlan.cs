// Stand-in for Xamarin.Mac's CoreAnimation layer and CoreWlan. Wi-Fi is a device this machine does
// not have, so the Wi-Fi client has no interfaces.
using CoreGraphics;
using Foundation;

namespace CoreAnimation
{
    public class CALayer : NSObject
    {
        public CGColor BackgroundColor { get; set; }
        public CGColor BorderColor { get; set; }
        public nfloat BorderWidth { get; set; }
    }
}

namespace CoreWlan
{
    public class CWInterface : NSObject
    {
        public bool DeviceAttached { get; set; }
        public string Name { get; set; }
        public string Ssid { get; set; }
        public nint RssiValue { get; set; }
        public nint NoiseMeasurement { get; set; }
    }

    public class CWWiFiClient : NSObject
    {
        public static CWWiFiClient SharedWiFiClient { get; } = new CWWiFiClient();

        public CWInterface[] Interfaces { get; } = new CWInterface[0];
    }
}
