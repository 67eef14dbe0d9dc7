/*
 * Purpose of a contact code: email verification (0) or password reset (2).
 */
using Microsoft.EntityFrameworkCore;

namespace NorsaTia.Entities;

public enum ContactType
{
    EmailVerification = 0,
    EmailResetPassword = 2
}
