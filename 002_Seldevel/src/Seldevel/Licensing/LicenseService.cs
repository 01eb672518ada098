namespace Seldevel.Licensing
{
    /// <summary>
    /// No licence key exists in this program, so the current licence is always the free mode.
    /// </summary>
    public class LicenseService : ILicenseService, ILicense
    {
        public LicenseStatusMode EffectiveMode => LicenseStatusMode.Free;

        public ILicense GetCurrent()
        {
            return this;
        }
    }
}
