/*
 * Response body holding a token string issued by the token endpoints.
 */
using System.ComponentModel.DataAnnotations;

namespace NorsaTia.Application.Identity.Controllers;

public class TokenResponse
{
    public string Token { get; init; }
}
