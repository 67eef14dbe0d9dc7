/*
 * Issues and checks one-time email codes, each stored under a contact type, contact and optional
 * user id. Sending refuses a new code within 60 seconds of the newest unexpired one for that key,
 * deletes that key's expired codes, saves the new code and only then mails it. Verifying looks for
 * a matching unexpired code and deletes it when found, so a code works once.
 */
#region

using IResult = NorsaTia.Infrastructure.Wrapper.IResult;
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.Infrastructure;
using NorsaTia.Infrastructure.Services;
using NorsaTia.Infrastructure.Wrapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

#endregion



#nullable disable

namespace NorsaTia.Services.Implementations;

public class VerificationService : IVerificationService, ITransientService
{
    private readonly ApplicationDbContext _db;
    private readonly IdGenerator _idGenerator;
    private readonly Infrastructure.Email.IMailService _mailService;
    private readonly IDateTime _time;
    private readonly IStringLocalizer _localizer;

    public VerificationService
    (
        ApplicationDbContext db,
        IdGenerator idGenerator,
        Infrastructure.Email.IMailService mailService,
        IDateTime time,
        IStringLocalizer localizer
    )
    {
        _db = db;
        _idGenerator = idGenerator;
        _mailService = mailService;
        this._time = time;
        this._localizer = localizer;
    }

    /// <summary>
    /// expiredSeconds sets how long the code stays valid; userId may be null for codes not tied to
    /// an account.
    /// </summary>
    public async Task<IResult> SendVerificationCodeAsync(ContactType type, string contact,
        int expiredSeconds = 60,
        string userId = null)
    {
        var dt = this._time.Now;
        var exist = await _db.VerificationCodes.Where(x =>
                x.ContactType == type && x.ExpiresAt > dt && x.Contact == contact && x.UserId == userId)
            .OrderByDescending(x => x.CreatedAt).FirstOrDefaultAsync();

        if (exist != null)
        {
            // The wait is a fixed 60 seconds whatever expiredSeconds is; a code created 45 seconds
            // ago leaves 15 seconds in the message. With expiredSeconds under 60 the last code can
            // expire first, and then no wait applies.
            var secondsFromLast = dt - exist.CreatedAt;
            if (secondsFromLast.TotalSeconds < 60)
            {
                return await Result.FailAsync(_localizer["Please wait {0} seconds before sending the verification code again.", 60 - secondsFromLast.TotalSeconds]);
            }
        }

        // Only codes already past expiry are deleted, so an earlier code still in its window stays
        // usable next to the new one.
        var oldCodes = await _db.VerificationCodes
            .Where(x => x.ContactType == type && x.ExpiresAt < dt && x.Contact == contact && x.UserId == userId)
            .ToListAsync();
        _db.VerificationCodes.RemoveRange(oldCodes);

        var code = _idGenerator.GenerateRandomNumber(6);
        var newCode = new VerificationCode
        {
            UserId = userId,
            ContactType = type,
            Contact = contact,
            Code = code,
            CreatedAt = _time.Now,
            ExpiresAt = _time.Now.AddSeconds(expiredSeconds)
        };
        _db.VerificationCodes.Add(newCode);
        // Deletions and the new code are saved in one call, before the mail is sent.
        await _db.SaveChangesAsync();

        // 发送验证码
        var subject = _localizer["Verification Code"];
        var body = _localizer["Your verification code is: {0}", code];
        var mailRequest = new Infrastructure.Email.MailRequest
        {
            To = contact,
            Body = body,
            Subject = subject
        };
        await _mailService.SendAsync(mailRequest);

        return await Result.SuccessAsync(_localizer["The verification code has been sent"]);
    }

    /// <summary>
    /// userId must match exactly, null included: a code sent without a user id only verifies when
    /// none is given here either.
    /// </summary>
    public async Task<bool> VerifyCodeAsync(ContactType type, string contact, string code, string userId = null)
    {
        var dt = _time.Now;
        var verificationCode = await _db.VerificationCodes
            .Where(x =>
                x.ContactType == type && x.ExpiresAt > dt && x.Contact == contact && x.Code == code &&
                x.UserId == userId)
            .OrderByDescending(x => x.CreatedAt)
            .FirstOrDefaultAsync();
        if (verificationCode == null)
        {
            return false;
        }
        // Deleting the match makes the code single-use; a wrong or expired code deletes nothing
        // and just returns false.
        _db.VerificationCodes.Remove(verificationCode);
        await _db.SaveChangesAsync();
        return true;
    }
}
