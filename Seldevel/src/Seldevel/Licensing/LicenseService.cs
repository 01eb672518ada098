namespace Seldevel.Licensing
{
    /// <summary>
    /// No licence key exists in this program, so the current licence is always the free mode.
    /// </summary>
    public class LicenseService : ILicenseService, ILicense
    {
        public LicenseStatusMode EffectiveMode => LicenseStatusMode.Free;

        public LicenseStatusMode c() { return this.EffectiveMode; }

        public bool IsFreeMode() { return true; }

        public bool h() { return false; }

        public bool C() { return false; }

        public bool t() { return false; }

        public System.DateTime L() { return default; }

        public ILicense GetCurrent()
        {
            return this;
        }
    }
}
