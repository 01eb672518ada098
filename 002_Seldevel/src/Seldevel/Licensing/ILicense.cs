namespace Seldevel.Licensing
{
    public interface ILicense
    {
        LicenseStatusMode EffectiveMode { get; }
    }
}
