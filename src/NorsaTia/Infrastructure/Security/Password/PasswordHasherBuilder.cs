/*
 * Collects password hasher settings during service setup. The builder holds the service collection
 * and a single options object, which its methods fill and return.
 */
using Microsoft.Extensions.DependencyInjection;

namespace NorsaTia.Infrastructure.Security.Password;

public enum PasswordHasherStrength
{
    Interactive,
    Moderate,
    Sensitive
}

public class ImprovedPasswordHasherOptions
{
    /// <summary>
    /// Interactive applies when no strength is chosen; the optional limits stay null until they are
    /// set.
    /// </summary>
    public PasswordHasherStrength Strength { get; set; } = PasswordHasherStrength.Interactive;

    public long? OpsLimit { get; set; }

    public int? MemLimit { get; set; }

    public int WorkFactor { get; set; }

    public int SaltRevision { get; set; }
}

public interface IPasswordHashBuilder
{
    IServiceCollection Services { get; }

    ImprovedPasswordHasherOptions Options { get; }
}

public class PasswordHasherBuilder(IServiceCollection services) : IPasswordHashBuilder
{
    public IServiceCollection Services { get; } = services;

    public ImprovedPasswordHasherOptions Options { get; } = new();

    /// <summary>
    /// Returns the same builder so calls can be chained.
    /// </summary>
    public PasswordHasherBuilder WithStrengthen(PasswordHasherStrength strength)
    {
        Options.Strength = strength;
        return this;
    }
}
