/*
 * Validates a license and checks the counts of non-deleted users, apps and workspaces against the
 * license's limits. Limit failures add localized errors to the result rather than throwing. When
 * the request lacks a key or content, the first stored LicenseInfo row is used instead. The
 * Add*Count fields let a caller test whether creating more items would break a limit. Handle skips
 * everything in development mode.
 */
using NorsaTia.Application.License.Models;
using NorsaTia.Data;
using NorsaTia.License;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace NorsaTia.Application.License.Commands.Handlers;

public class CheckLicenseCommandHandler : IRequestHandler<CheckLicenseCommand, EzGrid.License.LicenseCheckResult>
{
    private readonly ApplicationDbContext _db;
    private readonly IAppLicenseService _appLicenseService;
    private readonly IStringLocalizer _localizer;
    private readonly Microsoft.Extensions.Logging.ILogger<CheckLicenseCommandHandler> _logger;

    public CheckLicenseCommandHandler(ApplicationDbContext db, IAppLicenseService appLicenseService,
        IStringLocalizer localizer, Microsoft.Extensions.Logging.ILogger<CheckLicenseCommandHandler> logger)
    {
        _db = db;
        _appLicenseService = appLicenseService;
        _localizer = localizer;
        _logger = logger;
    }

    /// <summary>
    /// Errors accumulate, so several exceeded limits each add their own message to the one returned
    /// result.
    /// </summary>
    private async Task<EzGrid.License.LicenseCheckResult> CheckLicense(CheckLicenseCommand request,
        CancellationToken cancellationToken)
    {
        var licKey = request.Key;
        var content = request.Content;

        // If either value is blank, both key and content come from the stored row, so request and
        // stored values are never mixed.
        if (string.IsNullOrWhiteSpace(licKey) || string.IsNullOrWhiteSpace(content))
        {
            var licInfo = await _db.LicenseInfos.FirstOrDefaultAsync(cancellationToken);
            if (licInfo == null)
            {
                return new EzGrid.License.LicenseCheckResult([_localizer["License not found"]]);
            }

            licKey = licInfo.Key;
            content = licInfo.Content;
        }

        var checkResult = _appLicenseService.ValidateLicense(licKey, content);

        if (!checkResult.IsValid)
        {
            _logger.LogError("License is invalid: {key}", licKey);
            return checkResult;
        }

        // A license that passes validation but names a different product gets an added error and
        // skips the limit checks.
        if (checkResult.Customer.Product != "norsatia")
        {
            checkResult.Errors = checkResult.Errors.Append(_localizer["License is invalid"]).ToArray();
            return checkResult;
        }

        var features = checkResult.GetFeatures();
        // A limit is counted when any of the three Add counts is null, which means a full check,
        // or when its own count is positive. For example, AddUserCount 1 with AddAppCount 0 and
        // AddWorkspaceCount 0 checks users only.
        if (request.AddAppCount == null || request.AddUserCount == null || request.AddWorkspaceCount == null ||
            request.AddUserCount > 0)
        {
            // Example: 9 active users plus AddUserCount 1 gives 10. With UserLimit 10 this passes,
            // because only a count above the limit fails. A null limit means no cap.
            var usersCount = await _db.Users.Where(x => x.IsDeleted == false).CountAsync(cancellationToken) +
                             (request.AddUserCount ?? 0);
            if (features.UserLimit != null && usersCount > features.UserLimit)
            {
                _logger.LogDebug("User limit exceeded: {key}", licKey);
                checkResult.Errors = checkResult.Errors.Append(_localizer["User limit exceeded"]).ToArray();
            }
        }

        if (request.AddAppCount == null || request.AddUserCount == null || request.AddWorkspaceCount == null ||
            request.AddAppCount > 0)
        {
            var appCount = await _db.Apps.Where(x => x.IsDeleted == false).CountAsync(cancellationToken) +
                           (request.AddAppCount ?? 0);
            if (features.AppLimit != null && appCount > features.AppLimit)
            {
                _logger.LogDebug("App limit exceeded: {key}", licKey);
                checkResult.Errors = checkResult.Errors.Append(_localizer["App limit exceeded"]).ToArray();
            }
        }

        if (request.AddAppCount == null || request.AddUserCount == null || request.AddWorkspaceCount == null ||
            request.AddWorkspaceCount > 0)
        {
            var workspaceCount = await _db.Workspaces.Where(x => x.IsDeleted == false).CountAsync(cancellationToken) +
                                 (request.AddWorkspaceCount ?? 0);
            if (features.WorkspaceLimit != null && workspaceCount > features.WorkspaceLimit)
            {
                _logger.LogDebug("Workspace limit exceeded: {key}", licKey);
                checkResult.Errors = checkResult.Errors.Append(_localizer["Workspace limit exceeded"]).ToArray();
            }
        }

        return checkResult;
    }

    public async Task<EzGrid.License.LicenseCheckResult> Handle(CheckLicenseCommand request,
        CancellationToken cancellationToken)
    {
        // Development builds return a result built with no arguments and touch neither the
        // database nor the license service.
        if (SmartApp.IS_DEV)
        {
            return new EzGrid.License.LicenseCheckResult();
        }

        return await CheckLicense(request, cancellationToken);
    }
}
