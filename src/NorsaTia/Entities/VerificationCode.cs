/*
 * A verification code issued for a contact of a given type, with a creation time, an optional
 * expiry and an optional user.
 */
namespace NorsaTia.Entities;

public class VerificationCode
{
    public int Id { get; set; }

    public string? UserId { get; set; }

    public ContactType ContactType { get; set; }

    public required string Contact { get; set; }

    public required string Code { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime? ExpiresAt { get; set; }
}
