namespace Seldevel.Licensing
{
    public enum LicenseStatusMode
    {
        Free,
    }
}
