/*
 * Static defaults for the external-user scheme: its name, a Redis key prefix and a bearer token
 * prefix, shared process-wide.
 */
using Microsoft.AspNetCore.Authentication;

namespace NorsaTia.Application.Identity.Services;

public class ExternalUserAuthenticationOptions : AuthenticationSchemeOptions
{
    public static string RedisPrefix { get; set; } = "external-token:";
    public static string DefaultScheme { get; set; } = "ExternalUser";
    public static string TokenPrefix { get; set; } = "Bearer ex-";
}
