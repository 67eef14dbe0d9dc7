/*
 * Contract for checking license content against a key, returning a result.
 */
using EzGrid.License;

namespace NorsaTia.License
{
    public interface IAppLicenseService
    {
        LicenseCheckResult ValidateLicense(string key, string content);
    }
}
