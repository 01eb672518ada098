/*
 * Builds maps of the machine's network interfaces by running external commands and parsing their
 * line or JSON output, and reads Wi-Fi signal data through CoreWlan. The ordered list from
 * GetInterfaceNamesInOrder drives one extra command per interface in
 * GetInterfaceFriendlyNamesToInternalIDMap. GetRegisteredNameForInterface merges that map with the
 * physical-interface map, and the physical entries win. Every command follows one pattern:
 * redirect both streams, read stdout and then stderr to the end, wait for exit, and write any
 * stderr text to the console without failing. Nothing is cached, so every public call runs its
 * commands again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using CoreWlan;
using F;
using MagHubClient;
using Newtonsoft.Json.Linq;
using Resources;

namespace Updates
{
    public class MacNetworkInterfaceLogic : NetworkInterfacePlatformSpecificLogic
    {
        /// <summary>
        /// Returns the command's stdout as lines in their output order, with the first line dropped
        /// by Skip(1); empty output gives an empty list.
        /// </summary>
        private List<string> GetInterfaceNamesInOrder()
        {
            using var process = new Process {StartInfo = new ProcessStartInfo
            {
                FileName = StringTable.Fg(),
                Arguments = StringTable.FH(),
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            }};
            process.Start();
            var outputInterfaceIDJSON = process.StandardOutput.ReadToEnd();
            var outputInterfaceIDJSONErrors = process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (!string.IsNullOrEmpty(outputInterfaceIDJSONErrors))
            {
                Console.Write(process.StartInfo.FileName + StringTable.aV() + process.StartInfo.Arguments + StringTable.Fh() + outputInterfaceIDJSONErrors);
            }

            // Splitting on both '\n' and '\r' with RemoveEmptyEntries treats "\r\n" as one break
            // and drops blank lines; for output "H\r\nen0\r\n\r\nen1" the list is [en0, en1].
            var interfacesInPreferredOrder =
                outputInterfaceIDJSON.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).ToList();
            return interfacesInPreferredOrder;
        }

        /// <summary>
        /// Keys are lower-cased attribute values and values are strings built from the interface
        /// ID. When two interfaces report the same value, the indexer lets the later interface in
        /// order overwrite the earlier.
        /// </summary>
        private Dictionary<string /* IDForInterface */, string /* assignedFriendlyName */> GetInterfaceFriendlyNamesToInternalIDMap()
        {
            var registeredFriendlyNamesAndIDs = new Dictionary<string, string>();
            foreach (var interfaceID in GetInterfaceNamesInOrder())
            {
                // Empty IDs and IDs starting with StringTable.BG() get no second command and add
                // no entries.
                if (string.IsNullOrEmpty(interfaceID) ||
                    interfaceID.StartsWith(StringTable.BG()))
                {
                    continue;
                }

                // Starts one more process for each remaining interface, with the ID placed between
                // StringTable.Fi() and DI() in its argument string.
                using var secondProcess = new Process {StartInfo = new ProcessStartInfo
                {
                    FileName = StringTable.FI(),
                    Arguments = StringTable.Fi() + interfaceID + StringTable.DI(),
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                }};
                secondProcess.Start();

                var outputInformationOnInterface = secondProcess.StandardOutput.ReadToEnd();
                var outputInformationOnInterfaceErrors = secondProcess.StandardError.ReadToEnd();
                secondProcess.WaitForExit();

                if (!string.IsNullOrEmpty(outputInformationOnInterfaceErrors))
                {
                    Console.Write(secondProcess.StartInfo.FileName + StringTable.aV() + secondProcess.StartInfo.Arguments + StringTable.Fh() + outputInformationOnInterfaceErrors);
                }

                // Each line is split at its first colon only, so "Name: x:y" gives key "Name" and
                // value "x:y". A line with no colon, or with nothing on one side of it, yields a
                // single part and is dropped.
                var attributes =
                    from attributeLine in outputInformationOnInterface.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                    let extracts = attributeLine.Split(new[] { ':' }, 2, StringSplitOptions.RemoveEmptyEntries)
                    where extracts.Length == 2
                    select new KeyValuePair<string, string>(extracts[0].Trim(), extracts[1].Trim());

                foreach (var kvp in attributes)
                {
                    // Only pairs whose key starts with StringTable.FJ() are kept.
                    if (!kvp.Key.StartsWith(StringTable.FJ()))
                    {
                        continue;
                    }

                    // The stored string is the interface ID, then StringTable.aN(), then the value
                    // in its original case, then StringTable.h().
                    registeredFriendlyNamesAndIDs[kvp.Value.ToLowerInvariant()] = interfaceID + StringTable.aN() + kvp.Value + StringTable.h();
                }
            }

            return registeredFriendlyNamesAndIDs;
        }

        /// <summary>
        /// Reads one command's key/value lines and pairs each line whose key equals
        /// StringTable.FK() (ignoring case) with the value of the line before it. Any exception,
        /// including a failure to start the process, returns whatever was gathered so far, which
        /// may be empty.
        /// </summary>
        private Dictionary<string /* IDForInterface */, string /* assignedFriendlyName */> GetPhysicalInterfaceFriendlyNamesToInternalIDMap()
        {
            var registeredFriendlyNamesAndIDs = new Dictionary<string, string>();
            try
            {
                using var firstProcess = new Process {StartInfo = new ProcessStartInfo
                {
                    FileName = StringTable.Fg(),
                    Arguments = StringTable.Fj(),
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                }};
                firstProcess.Start();
                var outputFirstPart = firstProcess.StandardOutput.ReadToEnd();
                var outputFirstPartErrors = firstProcess.StandardError.ReadToEnd();
                firstProcess.WaitForExit();
                if (!string.IsNullOrEmpty(outputFirstPartErrors))
                {
                    Console.Write(firstProcess.StartInfo.FileName + StringTable.aV() + firstProcess.StartInfo.Arguments + StringTable.Fh() + outputFirstPartErrors);
                }

                var attributes =
                    from attributeLine in outputFirstPart.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                    let extracts = attributeLine.Split(new[] { ':' }, 2, StringSplitOptions.RemoveEmptyEntries)
                    where extracts.Length == 2
                    select new KeyValuePair<string, string>(extracts[0].Trim(), extracts[1].Trim());

                var lastInterfaceSeen = string.Empty;
                foreach (var kvp in attributes)
                {
                    if (kvp.Key.Equals(StringTable.FK(), StringComparison.OrdinalIgnoreCase))
                    {
                        registeredFriendlyNamesAndIDs[kvp.Value.ToLowerInvariant()] = lastInterfaceSeen + StringTable.aN() + kvp.Value + StringTable.h();
                    }

                    // This runs after every pair, matching ones included, so it always holds the
                    // previous line's value; it starts empty, so a match on the first line gets an
                    // empty prefix. For example, "A: en0" followed by an FK() line with value
                    // "Port1" stores key "port1" with a string built from "en0" and "Port1".
                    lastInterfaceSeen = kvp.Value;
                }
            }
            catch {}
            return registeredFriendlyNamesAndIDs;
        }

        /// <summary>
        /// Add cannot collide here because the target starts empty and the source keys are unique.
        /// TryAdd then skips any key that is already present, so when both maps have the same
        /// lower-cased value, the physical entry is kept.
        /// </summary>
        public Dictionary<string /* IDForInterface */, string /* assignedFriendlyName */> GetRegisteredNameForInterface()
        {
            var physicalFriendlyNamesToInternalIDMap = GetPhysicalInterfaceFriendlyNamesToInternalIDMap();
            var friendlyNamesToInternalIDMap = GetInterfaceFriendlyNamesToInternalIDMap();

            var combinedFriendlyNames = new Dictionary<string, string>();
            foreach (var kvp in physicalFriendlyNamesToInternalIDMap)
            {
                combinedFriendlyNames.Add(kvp.Key, kvp.Value);
            }

            foreach (var kvp in friendlyNamesToInternalIDMap)
            {
                combinedFriendlyNames.TryAdd(kvp.Key, kvp.Value);
            }
            return combinedFriendlyNames;
        }

        /// <summary>
        /// Reads JSON from a third command. The path taken is: the root's first property, its
        /// value, that value's first child, and then that child's StringTable.Fl() array. Each row
        /// of that array maps its FM() field to its Fm() field. For example,
        /// {"k":[{"&lt;Fl&gt;":[{"&lt;FM&gt;":"en0","&lt;Fm&gt;":"T"}]}]} gives {en0: T}.
        /// </summary>
        public Dictionary<string /* IDForInterface */, string /* interfaceType */> GetInterfaceTypeForInterfaceMap()
        {
            using var process = new Process {StartInfo = new ProcessStartInfo
            {
                FileName = StringTable.Fk(),
                Arguments = StringTable.FL(),
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            }};
            process.Start();
            var outputInterfaceTypeJSON = process.StandardOutput.ReadToEnd();
            var outputInterfaceTypeJSONErrors = process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (!string.IsNullOrEmpty(outputInterfaceTypeJSONErrors))
            {
                Console.Write(process.StartInfo.FileName + StringTable.aV() + process.StartInfo.Arguments + StringTable.Fh() + outputInterfaceTypeJSONErrors);
            }

            // Empty or malformed output makes JObject.Parse throw, and this method does not catch
            // the exception.
            JObject deserializedInterfaceTypeJSON = JObject.Parse(outputInterfaceTypeJSON);

            JToken token = deserializedInterfaceTypeJSON.Children().FirstOrDefault()?.Children().FirstOrDefault()?.FirstOrDefault();
            var deserializedInterfaceTypeJSONData = token?.Value<JArray>(StringTable.Fl());
            var interfaceTypesToInternalIdMap = new Dictionary<string, string>();
            // A missing level anywhere on that path gives null here and an empty map.
            if (deserializedInterfaceTypeJSONData == null)
            {
                return interfaceTypesToInternalIdMap;
            }
            foreach (var rowObjectData in deserializedInterfaceTypeJSONData.Children())
            {
                var interfaceName = rowObjectData.Value<string>(StringTable.FM());
                var interfaceType = rowObjectData.Value<string>(StringTable.Fm());

                // Rows with no name are skipped. For a repeated name, TryAdd keeps the first type
                // seen, and a null type is stored as null.
                if (string.IsNullOrEmpty(interfaceName))
                {
                    continue;
                }

                interfaceTypesToInternalIdMap.TryAdd(interfaceName, interfaceType);
            }

            return interfaceTypesToInternalIdMap;
        }

        /* Summary
         *      Determines the NetworkInterface for a given IPAddress.
         *
         *  Args:
         *      target (string): The IPAddress or hostname whose NetworkInterface should be determined.
         *  Returns:
         *      string: The runtime Identifier for the interface describing the route traffic will take to the address.
         */
        
        public string GetIdForInterfaceUsedForTarget(string target)
        {
            // A target that is not an IP literal is resolved through DNS and its first address is
            // used. A name that cannot be resolved makes GetHostAddresses throw, and an empty
            // address list passes null on.
            if (!IPAddress.TryParse(target, out var ipAddress))
            {
                ipAddress = System.Net.Dns.GetHostAddresses(target).FirstOrDefault();
            }

            var networkInterface = NetworkInterfaceLookup.FindForAddress(ipAddress);
            return networkInterface.Id;
        }

        /* Summary
         *      Obtains information on the signal quality for attached wireless interfaces.
         *
         *  Returns:
         *      List<WirelessNetworkInterfaceSignalInformation> - name, signal strength, noise and SSID per interface
         */
        public List<WirelessNetworkInterfaceSignalInformation> GetWirelessNetworkInterfaceSignalQuality()
        {
            var wiFiClient = CWWiFiClient.SharedWiFiClient;
            var interfaceQuality = new List<WirelessNetworkInterfaceSignalInformation>();

            foreach (var interfaceObject in wiFiClient.Interfaces)
            {
                // Only attached interfaces that report a non-empty SSID are listed; RSSI and noise
                // are cast to int.
                if (interfaceObject.DeviceAttached && !string.IsNullOrEmpty(interfaceObject.Ssid))
                {
                    interfaceQuality.Add(new WirelessNetworkInterfaceSignalInformation(interfaceObject.Name, (int)interfaceObject.RssiValue,
                        (int)interfaceObject.NoiseMeasurement, interfaceObject.Ssid));
                }

                // Each interface object is disposed after its values have been copied, whether or
                // not it was added.
                interfaceObject.Dispose();
            }

            return interfaceQuality;
        }

        public List<string> InterfaceNamesInOrder()
        {
            return GetInterfaceNamesInOrder();
        }
    }
}
