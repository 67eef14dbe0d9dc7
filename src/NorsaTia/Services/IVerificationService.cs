/*
 * Sends and checks verification codes for a contact, keyed by contact type and optionally by user
 * id. By default a sent code expires after 60 seconds.
 */
using IResult = NorsaTia.Infrastructure.Wrapper.IResult;
using NorsaTia.Actors.Messages;
using NorsaTia.Entities;
using NorsaTia.ServerSentEvents;
using NorsaTia.Infrastructure.Exceptions;
using NorsaTia.Infrastructure.Services;
using NorsaTia.Infrastructure.Wrapper;
using Microsoft.Extensions.Primitives;
using Microsoft.Extensions.DependencyInjection;

namespace NorsaTia.Services;

public interface IVerificationService : ITransientService
{
    /// <summary>
    /// Send verification code to user.
    /// </summary>
    Task<IResult> SendVerificationCodeAsync(ContactType type, string contact,
        int expiredSeconds = 60, string? userId = null);

    /// <summary>
    /// Returns only a bool: whether the code matched for this type, contact and optional user.
    /// </summary>
    Task<bool> VerifyCodeAsync(ContactType type, string contact, string code, string? userId = null);
}
