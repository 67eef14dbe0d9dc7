using System.Text;
using NorsaTia.Infrastructure.Security.Password;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Options;
using Sodium;

namespace NorsaTia.Security;

// See https://github.com/aspnet/AspNetCore/blob/main/src/Identity/Extensions.Core/src/PasswordHasher.cs.

public class Argon2idPasswordHasher<TUser> : IPasswordHasher<TUser> where TUser : class
{
    private readonly ImprovedPasswordHasherOptions _options;

    /// <summary>
    /// With no options accessor, a default ImprovedPasswordHasherOptions is used.
    /// </summary>
    public Argon2idPasswordHasher(IOptions<ImprovedPasswordHasherOptions>? optionsAccessor = null)
    {
        _options = optionsAccessor?.Value ?? new ImprovedPasswordHasherOptions();
    }

    /// <summary>
    /// Returns a hashed representation of the supplied <paramref name="password"/> for the specified <paramref name="user"/>.
    /// </summary>
    /// <param name="user">The user whose password is to be hashed.</param>
    /// <param name="password">The password to hash.</param>
    /// <returns>A hashed representation of the supplied <paramref name="password"/> for the specified <paramref name="user"/>.</returns>
    public string HashPassword(TUser user, string password)
    {
        // An empty password is rejected too, with the same ArgumentNullException as null.
        if (string.IsNullOrEmpty(password))
        {
            throw new ArgumentNullException(nameof(password), "password should not be null");
        }

        if (user == null)
        {
            throw new ArgumentNullException(nameof(user), "user should not be null");
        }

        //Encoding password
        var hashedPassword = Hash(password);

        // The libsodium hash string is UTF-8 encoded and then Base64 encoded for storage.
        // VerifyHashedPassword undoes both steps in reverse order.
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(hashedPassword));
    }

    private string Hash(string password)
    {
        // OpsLimit and MemLimit override Strength only when both are set. If only one is set, it
        // is ignored and Strength decides.
        if (_options.OpsLimit != null && _options.MemLimit != null)
            return PasswordHash.ArgonHashString(password, _options.OpsLimit.Value, _options.MemLimit.Value);

        // A Strength value outside the three named levels throws instead of falling back to a
        // default.
        return _options.Strength switch
        {
            PasswordHasherStrength.Interactive => PasswordHash.ArgonHashString(password,
                PasswordHash.StrengthArgon.Interactive),
            PasswordHasherStrength.Moderate => PasswordHash.ArgonHashString(password,
                PasswordHash.StrengthArgon.Moderate),
            PasswordHasherStrength.Sensitive => PasswordHash.ArgonHashString(password,
                PasswordHash.StrengthArgon.Sensitive),
            _ => throw new ArgumentOutOfRangeException()
        };
    }

    /// <summary>
    /// Returns a <see cref="PasswordVerificationResult"/> indicating the result of a password hash comparison.
    /// </summary>
    /// <param name="user">The user whose password should be verified.</param>
    /// <param name="hashedPassword">The hash value for a user's stored password.</param>
    /// <param name="providedPassword">The password supplied for comparison.</param>
    /// <returns>A <see cref="PasswordVerificationResult"/> indicating the result of a password hash comparison.</returns>
    /// <remarks>
    /// Implementations of this method should be time consistent.
    /// </remarks>
    public PasswordVerificationResult VerifyHashedPassword(TUser user, string hashedPassword,
        string providedPassword)
    {
        if (user == null)
        {
            throw new ArgumentNullException(nameof(user), "user should not be null");
        }

        if (string.IsNullOrEmpty(hashedPassword))
        {
            throw new ArgumentNullException(nameof(hashedPassword), "hashedPassword should not be null");
        }

        if (string.IsNullOrEmpty(providedPassword))
        {
            throw new ArgumentNullException(nameof(providedPassword), "providedPassword should not be null");
        }

        //Decoding password
        hashedPassword = Encoding.UTF8.GetString(
            Convert.FromBase64String(hashedPassword));

        // The hash string carries its own Argon2 parameters, so older hashes still verify after
        // the limits change. SuccessRehashNeeded is never returned, so stored hashes are not
        // upgraded on login.
        if (!PasswordHash.ArgonHashStringVerify(hashedPassword, providedPassword))
            return PasswordVerificationResult.Failed;

        return PasswordVerificationResult.Success;
    }
}
