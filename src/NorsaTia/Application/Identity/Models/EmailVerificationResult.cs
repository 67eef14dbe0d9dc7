/*
 * Holds the number of seconds until an email verification expires, fixed when the object is built.
 */
namespace NorsaTia.Application.Identity.Models;

public class EmailVerificationResult(int expiredSeconds)
{
    public int ExpiredSeconds { get; } = expiredSeconds;
}
