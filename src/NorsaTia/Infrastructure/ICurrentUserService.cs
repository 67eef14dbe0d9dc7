/*
 * Declares services for the current request's user, workspace and external user ids. The
 * ITransientService marker has them registered as transient.
 */
using NorsaTia.Infrastructure.Services;

namespace NorsaTia.Infrastructure;

public interface IRequestCurrent : ITransientService
{
}

public interface ICurrentUserService : ITransientService
{
    string CurrentUserId { get; }
}

public interface ICurrentWorkspaceService : ITransientService
{
    string CurrentWorkspaceId { get; }
}

public interface ICurrentExternalUserService : ITransientService
{
    string CurrentExternalUserId { get; }
}
