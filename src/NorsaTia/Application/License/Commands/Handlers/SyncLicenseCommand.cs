/*
 * Reports usage to the license's info URL and refreshes the license from its license URL, both
 * read from the license attributes. It runs either as a MediatR command or as a FluentScheduler
 * job, where Execute blocks on the async work. ExecuteAsync loads the current license through
 * CheckLicenseCommand, posts stats, then syncs. A 201 reply to the stats post forces a refresh. A
 * 403 from either server deletes the stored license row.
 */
using System.Net;
using NorsaTia.Application.License.Models;
using NorsaTia.Data;
using NorsaTia.Entities;
using NorsaTia.Infrastructure.Extensions;
using NorsaTia.Services;
using Dapper;
using Flurl.Http;
using FluentScheduler;
using MediatR;
using Microsoft.EntityFrameworkCore;

namespace NorsaTia.Application.License.Commands.Handlers;

public class SyncLicenseCommandHandler : IRequestHandler<SyncLicenseCommand>, IJob
{
    private readonly ApplicationDbContext _db;
    private readonly IDateTime _time;
    private readonly ISender _sender;

    public SyncLicenseCommandHandler(ApplicationDbContext db, IDateTime time, ISender sender)
    {
        _db = db;
        _time = time;
        _sender = sender;
    }

    public Task Handle(SyncLicenseCommand request, CancellationToken cancellationToken)
    {
        return ExecuteAsync();
    }

    public void Execute() => ExecuteAsync().GetAwaiter().GetResult();

    public async Task ExecuteAsync()
    {
        var license = await _sender.Send(new CheckLicenseCommand());
        var attrs = license.GetAttributes();
        // Nothing is sent unless the license carries a license id.
        if (license is not null && attrs.LicId.IsNotNullAndWhiteSpace())
        {
            var code = await SendInfoAsync(license);
            await SyncLicAsync(license, code == (int)HttpStatusCode.Created);
        }
    }

    private async Task SyncLicAsync(EzGrid.License.LicenseCheckResult license, bool shouldCheck = false)
    {
        var attrs = license.GetAttributes();
        var lic = _db.LicenseInfos.FirstOrDefault();
        if (attrs.LicUrl.IsNotNullAndWhiteSpace())
        {
            // A refresh happens when forced, when the license has expired, or when it expires
            // within LicCheckDays. For example, with LicCheckDays 7, a license expiring in 5 days
            // is refreshed and one expiring in 10 days is not.
            shouldCheck = shouldCheck || license.ExpirationTime < _time.Now ||
                          license.ExpirationTime < _time.Now.AddDays(attrs.LicCheckDays);

            if (shouldCheck)
            {
                // Sends the stored key as a header and the row id as productId, with a 30-second
                // timeout. Any status is accepted so the code below can branch on it.
                var response = await attrs.LicUrl
                    .AllowAnyHttpStatus()
                    .WithTimeout(30)
                    .WithHeader("X-LicenseKey", lic?.Key)
                    .PostJsonAsync(new { platform = "norsatia", licId = attrs.LicId, productId = lic?.Id });
                if (response.StatusCode == 200)
                {
                    var licStr = await response.GetStringAsync();
                    if (licStr.IsNotNullAndWhiteSpace())
                    {
                        // The reply is read like license.lic: first line as key, last line as
                        // content. A one-line reply uses that line for both.
                        var strArr = licStr.Split("\n");
                        await _sender.Send(new UpsertLicenseCommand { Key = strArr.FirstOrDefault(), Content = strArr.LastOrDefault() });
                    }
                }
                else if (response.StatusCode == 403 && lic is not null)
                {
                    _db.LicenseInfos.Remove(lic);
                    await _db.SaveChangesAsync();
                }
            }
        }
    }

    private async Task<int> SendInfoAsync(EzGrid.License.LicenseCheckResult license)
    {
        var attrs = license.GetAttributes();
        var sendUrl = attrs.InfoUrl;
        var lic = _db.LicenseInfos.FirstOrDefault();
        // Host info is gathered before the URL check, so it runs even when no info URL is set.
        var info = await SmartApp.GetHostInfo();
        if (!sendUrl.IsNotNullAndWhiteSpace())
        {
            return 0;
        }

        // Any exception, including a timeout, returns 0, which the caller treats as no forced
        // refresh.
        try
        {
            var userCount = await _db.Users.Where(x => x.IsDeleted == false).CountAsync();
            var appCount = await _db.Apps.Where(x => x.IsDeleted == false).CountAsync();
            var workspaceCount = await _db.Workspaces.Where(x => x.IsDeleted == false).CountAsync();
            var pluginCount = await _db.AgentPlugins.CountAsync();
            var memoryCount = await _db.MemoryCollections.CountAsync();
            var result = await sendUrl
                .AllowAnyHttpStatus()
                .WithTimeout(30)
                .PostJsonAsync(new
                {
                    fp = attrs.LicId,
                    hostInfo = info,
                    stats = new
                    {
                        userCount,
                        appCount,
                        workspaceCount,
                        pluginCount,
                        memoryCount
                    },
                    version = SmartApp.VERSION,
                    productId = lic?.Id,
                    productKey = lic?.Key,
                    platform = "norsatia"
                });

            if (result.StatusCode == 403 && lic is not null)
            {
                _db.LicenseInfos.Remove(lic);
                await _db.SaveChangesAsync();
            }

            _ = result.ResponseMessage;
            return result.StatusCode;
        }
        catch (Exception e)
        {
            return 0;
        }
    }
}
