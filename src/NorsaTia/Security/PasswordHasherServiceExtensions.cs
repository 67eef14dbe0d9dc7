/*
 * Chains the password-hashing setup: a builder is created with Interactive strength, then
 * UseArgon2 copies those options and registers the Argon2id hasher.
 */
using NorsaTia.Infrastructure.Security.Password;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;

namespace NorsaTia.Security;

public static class PasswordHasherServiceExtensions
{
    /// <summary>
    /// 使用自定义的 PasswordHasher.
    /// </summary>
    public static IPasswordHashBuilder UseCustomHashPasswordBuilder(this IServiceCollection services)
        => new PasswordHasherBuilder(services)
            .WithStrengthen(PasswordHasherStrength.Interactive);

    /// <summary>
    /// Same as UseCustomHashPasswordBuilder; it adds no settings of its own.
    /// </summary>
    public static IPasswordHashBuilder UpgradePasswordSecurity(this IServiceCollection services)
        => UseCustomHashPasswordBuilder(services);

    /// <summary>
    /// Order matters: the strength must be set on the builder before UseArgon2 copies the options.
    /// </summary>
    public static void ConfigureUseArgon2Password<T>(this IServiceCollection services) where T : class
    {
        services.UpgradePasswordSecurity()
            .UseArgon2<T>();
    }
}
