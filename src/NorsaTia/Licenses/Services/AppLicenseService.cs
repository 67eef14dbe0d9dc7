/*
 * Validates license content by delegating to the grid license validator, and turns empty content
 * or a thrown exception into a failure result.
 */
using System;
using NorsaTia.License;
using EzGrid.License;

namespace NorsaTia.Licenses.Services
{
    public class AppLicenseService : IAppLicenseService
    {
        private readonly IEzGridLicense _licenseService;

        public AppLicenseService(IEzGridLicense licenseService)
        {
            _licenseService = licenseService;
        }

        public LicenseCheckResult ValidateLicense(string key, string content)
        {
            // Check takes the content first and the key second, so the arguments are swapped here.
            return Check(content, key);
        }

        /// <summary>
        /// 检查设备授权等信息。
        /// </summary>
        /// <param name="publicKey">公钥。</param>
        private LicenseCheckResult Check(string content, string publicKey)
        {
            // Null, empty or whitespace-only content fails early, without calling the validator.
            if (string.IsNullOrWhiteSpace(content))
            {
                return new LicenseCheckResult("授权证书不存在");
            }
            try
            {
                return _licenseService.Validate(publicKey, content, null);
            }
            catch (Exception)
            {
                // An exception from the validator becomes a failure result instead of reaching the
                // caller.
                return new LicenseCheckResult("授权证书校验不通过，请更新授权证书后再试");
            }
        }
    }
}
