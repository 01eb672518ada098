/*
 * Holds a license's manifest, key, signature and archive, and decides from a status mode whether
 * that license counts as valid.
 */
using System.IO.Compression;
using Newtonsoft.Json.Linq;
using Seldevel.Licensing;

namespace Updates
{
    public class LicenseData
    {
        public JObject Manifest;
        public string LicenseKey;
        public string Signature;
        public ZipArchive Archive;
    }

    public static class LicenseExtensions
    {
        public static bool HasValidLicense(this LicenseData licenseData, LicenseStatusMode licenseStatusMode)
        {
            switch (licenseStatusMode) 
            {
                case LicenseStatusMode.Free:  
                    return true;
                // Paid mode counts as valid only when an archive is present; the key, signature
                // and manifest are not checked here.
                case LicenseStatusMode.Paid:  
                    return licenseData.Archive != null;  
                // Any other mode is rejected.
                default:
                    return false;
            }
        }
    }
}
