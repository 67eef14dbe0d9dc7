/*
 * Admin endpoints for the license certificate: replacing the stored license, reading its current
 * state, and checking a file without storing it. A certificate file is read as plain text whose
 * first line is the key and second line is the content; any further lines are ignored. Replacing
 * and checking both hand their key and content to MediatR commands through Sender, while reading
 * the current state loads the stored row and validates it through IAppLicenseService. Upload
 * failures throw a localized PreconditionException, whereas check failures come back as a
 * LicenseCheckResult carrying a localized message.
 */
using NorsaTia.Application.License.Commands;
using NorsaTia.Entities;
using NorsaTia.Infrastructure.Exceptions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Localization;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.TextGeneration;
using OpenAI;
using System.ClientModel;
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;
using EzGrid.License;
using NorsaTia.Data;
using NorsaTia.License;

namespace NorsaTia.Application.Admin;
[Route("/api/admin/license")]
public class AdminLicenseController : AdminController
{
    private ILogger<AdminLicenseController> _logger;
    private IStringLocalizer _localizer;

    public AdminLicenseController(ILogger<AdminLicenseController> logger, IStringLocalizer localizer)
    {
        _logger = logger;
        _localizer = localizer;
    }
    [HttpPut]
    [ProducesResponseType<IActionResult>(200)]
    public async Task<IActionResult> UpdateLicenseAsync(IFormFile file)
    {

        // Without form content there is no multipart file, so the request gets a 400 before any
        // read is tried.
        if (!Request.HasFormContentType)
        {
            return BadRequest();
        }
        try
        {
            using var sr = new StreamReader(file.OpenReadStream());
            if (sr is null)
            {
                throw new PreconditionException(_localizer["License read error, please select the correct certificate file"]);
            }
            // Line one is the key and line two the content; a one-line file leaves content null.
            var key = await sr.ReadLineAsync();
            var content = await sr.ReadLineAsync();
            await Sender.Send(new UpsertLicenseCommand { Content = content!, Key = key! });
            return Ok();
        }
        catch (Exception e)
        {
            _logger.LogInformation("证书更新异常: {@ex}", e);
            throw new PreconditionException(_localizer["License update error"]);
        }
    }

    [HttpGet]
    [ProducesResponseType<LicenseCheckResult>(200)]
    public async Task<IActionResult> GetLicense([FromServices] ApplicationDbContext dbContext, [FromServices] IAppLicenseService licenseService)
    {
        // Uses the first license row without change tracking, because nothing is written back
        // here.
        var lic = await dbContext.LicenseInfos.AsNoTracking().FirstOrDefaultAsync();
        if (lic is null)
        {
            // Reports a missing license as a normal 200 result with a message, not as an error
            // status.
            return Ok(new LicenseCheckResult(_localizer["License does not exist"]));
        }
        var result = licenseService.ValidateLicense(lic.Key, lic.Content);
        return Ok(result);
    }

    [HttpPost("check")]
    [ProducesResponseType<LicenseCheckResult>(200)]
    public async Task<LicenseCheckResult>
        CheckLicenseAsync(IFormFile? file)
    {
        var content = string.Empty;
        var key = string.Empty;
        if (file is not null)
        {
            try
            {
                using var sr = new StreamReader(file.OpenReadStream());
                if (sr is null)
                {
                    return new LicenseCheckResult(_localizer["License read error, please select the correct certificate file"]);
                }
                key = await sr.ReadLineAsync();
                content = await sr.ReadLineAsync();
                // Rejects a file unless both lines are present and not blank and the content
                // passes IsBase64String; for example, a file with only a key line yields a null
                // content and returns the read-error result.
                if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(content) || !content!.IsBase64String())
                {
                    return new LicenseCheckResult(_localizer["License read error, please select the correct certificate file"]);
                }
            }
            catch (Exception e)
            {
                _logger.LogInformation("证书加载异常: {@ex}", e);
                return new LicenseCheckResult(_localizer["License read error, please select the correct certificate file"]);
            }
        }


        return await Sender.Send(new NorsaTia.Application.License.Commands.CheckLicenseCommand { Key = key, Content = content });
    }
}
