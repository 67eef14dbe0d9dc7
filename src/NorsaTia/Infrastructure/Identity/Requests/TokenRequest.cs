/*
 * Record carrying the email and password for a token request.
 */
namespace NorsaTia.Infrastructure.Identity.Requests;

public record TokenRequest(string Email, string Password);
