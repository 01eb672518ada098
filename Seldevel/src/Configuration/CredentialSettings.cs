/*
 * Holds an account name and key as setting-attributed properties and reports whether both are
 * usable.
 */
using Seldevel.Common;
using Seldevel.Settings;

namespace Configuration
{
    public class CredentialSettings
    {
        private string accountName, accountKey;

        [Setting("", ProductOS.NotSpecified, true)] public string AccountName { get => accountName; set => accountName = value; }
        [Setting("", ProductOS.NotSpecified, true)] public string AccountKey { get => accountKey; set => accountKey = value; }

        /// <summary>
        /// Both values must contain a non-whitespace character, so null, empty or blank either way
        /// yields false.
        /// </summary>
        public bool IsConfigured() => !string.IsNullOrWhiteSpace(AccountName) && !string.IsNullOrWhiteSpace(AccountKey);
    }
}
