// Stand-in for the maker's EzGrid.License package (its licence validator), which is not served here.
// It holds only the members NorsaTia calls, and it always refuses: no key or licence passes it.
namespace EzGrid.License;

public interface IEzGridLicense
{
    LicenseCheckResult Validate(string key, string content, string? signature);
}

public class EzGridLicense : IEzGridLicense
{
    public LicenseCheckResult Validate(string key, string content, string? signature) =>
        new("The licence could not be verified");
}

public class LicenseCustomer
{
    public string? Product { get; set; }
}

public class LicenseCheckResult
{
    public LicenseCheckResult(params string[] errors)
    {
        Errors = errors;
    }

    public string[] Errors { get; set; }

    public bool IsValid => Errors.Length == 0;

    public string Message => string.Join(Environment.NewLine, Errors);

    public LicenseCustomer Customer { get; set; } = new();

    public IDictionary<string, string>? Attributes { get; set; }

    public IDictionary<string, string> Features { get; set; } = new Dictionary<string, string>();

    public DateTime? ExpirationTime { get; set; }
}
