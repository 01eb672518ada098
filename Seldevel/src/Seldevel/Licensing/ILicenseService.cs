/*
 * Contract for fetching the license that currently applies.
 */
namespace Seldevel.Licensing
{
    public interface ILicenseService
    {
        ILicense GetCurrent();
    }
}
