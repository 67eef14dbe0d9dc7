/*
 * Creates a JWT for a user, with an optional workspace and expiry period.
 */
using NorsaTia.Infrastructure.Services;

namespace NorsaTia.Services;

public interface IAuthService : ITransientService
{
    public string CreateJwtToken(string userId, string workspaceId = default,
        TimeSpan? expiresPeriod = default);
}
