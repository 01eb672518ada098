// Stand-in for the cloud hub's client: what a platform tells the hub about its network interfaces.
using System.Collections.Generic;

namespace MagHubClient
{
    public interface NetworkInterfacePlatformSpecificLogic
    {
        Dictionary<string, string> GetRegisteredNameForInterface();
        Dictionary<string, string> GetInterfaceTypeForInterfaceMap();
        string GetIdForInterfaceUsedForTarget(string target);
        List<WirelessNetworkInterfaceSignalInformation> GetWirelessNetworkInterfaceSignalQuality();
        List<string> InterfaceNamesInOrder();
    }

    public class WirelessNetworkInterfaceSignalInformation
    {
        public WirelessNetworkInterfaceSignalInformation(string interfaceName, int signalStrength, int noise, string ssid)
        {
            this.InterfaceName = interfaceName;
            this.SignalStrength = signalStrength;
            this.Noise = noise;
            this.Ssid = ssid;
        }

        public string InterfaceName { get; }
        public int SignalStrength { get; }
        public int Noise { get; }
        public string Ssid { get; }
    }

    public class AutoUpdateProgressMessage
    {
        public string Message { get; set; }
    }
}
