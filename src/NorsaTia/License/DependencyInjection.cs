/*
 * Registers license services as transient, so each resolution builds a new instance; the app
 * license service gets its grid license validator from this same registration.
 */
using Microsoft.Extensions.DependencyInjection;

namespace NorsaTia.License
{
    /// <summary>
    /// 依赖注入
    /// </summary>
    public static class DependencyInjection
    {
        /// <summary>
        /// 依赖注入授权服务
        /// </summary>
        public static IServiceCollection AddLicense(this IServiceCollection services)
        {
            services.AddTransient<IAppLicenseService, Licenses.Services.AppLicenseService>();
            services.AddTransient<EzGrid.License.IEzGridLicense, EzGrid.License.EzGridLicense>();
            return services;
        }
    }
}
