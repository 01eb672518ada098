namespace Seldevel.Licensing
{
    /// <summary>
    /// The licence mode and whether the program holds a licence for it. No licence key exists, so
    /// only the free mode, which needs none, is valid.
    /// </summary>
    public class LicenseStatus
    {
        private readonly LicenseStatusMode mode;

        internal LicenseStatus(LicenseStatusMode mode)
        {
            this.mode = mode;
        }

        public LicenseStatusMode GetMode()
        {
            return this.mode;
        }

        public bool IsValid()
        {
            return Updates.LicenseExtensions.HasValidLicense(new Updates.LicenseData(), this.mode);
        }
    }
}
