/*
 * Registers the Argon2id hasher as the singleton IPasswordHasher for a user type, after copying
 * the builder's strength and limit options into ImprovedPasswordHasherOptions.
 */
using NorsaTia.Infrastructure.Security.Password;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;

namespace NorsaTia.Security;

public static class Argon2IdConfig
{
    public static IServiceCollection UseArgon2<TUser>(this IPasswordHashBuilder builder) where TUser : class
    {
        // The hasher reads these options; when both OpsLimit and MemLimit are set they take
        // precedence over Strength.
        builder.Services.Configure<ImprovedPasswordHasherOptions>(options =>
        {
            options.Strength = builder.Options.Strength;
            options.MemLimit = builder.Options.MemLimit;
            options.OpsLimit = builder.Options.OpsLimit;
            options.WorkFactor = builder.Options.WorkFactor;
            options.SaltRevision = builder.Options.SaltRevision;
        });
        return builder.Services.AddSingleton<IPasswordHasher<TUser>, Argon2idPasswordHasher<TUser>>();
    }
}
