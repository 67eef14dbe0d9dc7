/*
 * Validates a license key and content and stores them as the single LicenseInfo row, updating the
 * first row found or inserting a new one. Blank input or failed validation throws
 * PreconditionException before anything is written. A new row's id is a database fingerprint: a
 * SHA-256 of its earliest migration ids.
 */
using System.Security.Cryptography;
using System.Text;
using NorsaTia.Data;
using NorsaTia.Database;
using NorsaTia.Entities;
using NorsaTia.Infrastructure.Exceptions;
using NorsaTia.License;
using NorsaTia.Services;
using Dapper;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;

namespace NorsaTia.Application.License.Commands.Handlers;

public class UpsertLicenseCommandHandler : IRequestHandler<UpsertLicenseCommand>
{
    private readonly ApplicationDbContext _db;
    private readonly IStringLocalizer _localizer;
    private readonly IDateTime _time;
    private readonly IAppLicenseService _appLicenseService;
    private readonly IDbContext _context;

    public UpsertLicenseCommandHandler(ApplicationDbContext db, IStringLocalizer localizer, IDateTime time,
        IAppLicenseService appLicenseService, IDbContext context)
    {
        _db = db;
        _localizer = localizer;
        _time = time;
        _appLicenseService = appLicenseService;
        _context = context;
    }

    public async Task Handle(UpsertLicenseCommand request, CancellationToken cancellationToken)
    {
        var key = request.Key;
        var content = request.Content;
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(content))
        {
            throw new PreconditionException(_localizer["invalid license content"]);
        }

        // Only the license service decides validity here; the product and usage-limit checks of
        // CheckLicenseCommand are not applied.
        var checkResult = _appLicenseService.ValidateLicense(key, content);
        if (!checkResult.IsValid)
        {
            throw new PreconditionException(checkResult.Message);
        }

        var licInfo = await _db.LicenseInfos.FirstOrDefaultAsync(cancellationToken);
        if (licInfo is not null)
        {
            licInfo.Key = key;
            licInfo.Content = content;
            licInfo.ModifiedOn = _time.Now;
            licInfo.ModifiedBy = "zalralor";
            _db.LicenseInfos.Update(licInfo);
        }
        else
        {
            // The fingerprint is computed only on insert, so an update keeps the existing id.
            var fp = await GetFingerprint();
            _db.LicenseInfos.Add(new LicenseInfo()
            {
                Id = fp,
                Key = key,
                Content = content,
                CreatedOn = _time.Now,
                CreatedBy = "zalralor"
            });
        }

        await _db.SaveChangesAsync(cancellationToken);
    }

    private async Task<string> GetFingerprint()
    {
        using var conn = _context.GetConnection("Default");
        // Ordering and taking three rows make the result depend only on the three lowest migration
        // ids, so the fingerprint stays stable as later migrations are added.
        var migration =
            await conn.QueryAsync<string>(
                "select migration_id from __ef_migrations_history order by migration_id limit 3");

        // The ids are joined with no separator before hashing.
        return ComputeSHA256Hash(string.Join("", migration));
    }

    /// <summary>
    /// Returns 64 lowercase hex characters, two for each byte of the 32-byte digest.
    /// </summary>
    private static string ComputeSHA256Hash(string input)
    {
        // 创建SHA256实例
        using (SHA256 sha256 = SHA256.Create())
        {
            // 将字符串转换为字节数组
            byte[] inputBytes = Encoding.UTF8.GetBytes(input);

            // 计算哈希值
            byte[] hashBytes = sha256.ComputeHash(inputBytes);

            // 将字节数组转换为十六进制字符串
            StringBuilder sb = new StringBuilder();
            foreach (byte b in hashBytes)
            {
                sb.Append(b.ToString("x2")); // "x2"格式化为十六进制
            }

            return sb.ToString();
        }
    }
}
