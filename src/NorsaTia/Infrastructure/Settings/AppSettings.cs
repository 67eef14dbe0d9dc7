using System.Text;

namespace NorsaTia.Infrastructure.Settings;

/// <summary>
/// A settings class bound by RegisterAppSettings to the configuration section of its own name.
/// </summary>
public interface IAppSettings
{
}

public class JwtSettings : IAppSettings
{
    public string Key { get; set; } = string.Empty;

    /// <summary>
    /// Recomputed from Key on every read.
    /// </summary>
    public byte[] SecretKey => Encoding.UTF8.GetBytes(Key);

    public string Issuer { get; set; } = string.Empty;

    public string Audience { get; set; } = string.Empty;

    /// <summary>
    /// 1440 minutes is 24 hours.
    /// </summary>
    public int TokenExpirationInMinutes { get; set; } = 1440;
}

public class ServerSettings : IAppSettings
{
    public string BaseUrl { get; set; } = string.Empty;
}
