/*
 * Runs a license check at startup, except in development mode. With no stored license, it imports
 * one from license.lic in the application base directory. With a stored license, it validates that
 * license and, when a license for this product fails, starts a sync instead of stopping. The
 * process exits when no file exists or when the license names another product.
 */
using NorsaTia.Data;
using MediatR;
using Microsoft.Extensions.Logging;

namespace NorsaTia.Application.License.Commands.Handlers;

public class InitLicenseCommandHandler : IRequestHandler<InitLicenseCommand>
{
    private readonly ApplicationDbContext _db;
    private readonly Microsoft.Extensions.Logging.ILogger<CheckLicenseCommandHandler> _logger;

    private readonly ISender _sender;

    public InitLicenseCommandHandler(ApplicationDbContext db,
        Microsoft.Extensions.Logging.ILogger<CheckLicenseCommandHandler> logger, ISender sender)
    {
        _db = db;
        _logger = logger;
        _sender = sender;
    }

    public async Task Handle(InitLicenseCommand request, CancellationToken cancellationToken)
    {
        if (SmartApp.IS_DEV)
        {
            return;
        }

        var licInfo = _db.LicenseInfos.FirstOrDefault();
        if (licInfo == null)
        {
            var licFile = Path.Combine(AppContext.BaseDirectory, "license.lic");
            if (File.Exists(licFile))
            {
                _logger.LogInformation("License file found: {licFile}", licFile);
                var content = await File.ReadAllTextAsync(licFile);
                // The file must hold exactly two newline-separated lines: the key, then the
                // content. Any other line count is ignored, and startup continues with no license
                // stored.
                var lines = content.Split('\n');
                if (lines.Length == 2)
                {
                    var key = lines[0];
                    var contentStr = lines[1];
                    try
                    {
                        // An import failure is only logged, so a bad file does not stop startup
                        // here.
                        await _sender.Send(new UpsertLicenseCommand { Key = key, Content = contentStr });
                        _logger.LogInformation("License loaded successfully");
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "Failed to upsert license");
                    }
                }
            }
            else
            {
                _logger.LogWarning("No license found, please provide a license");

                Environment.Exit(0);
            }
        }
        else
        {
            var checkResult = await _sender.Send(new CheckLicenseCommand { Key = licInfo.Key, Content = licInfo.Content });

            if (!checkResult.IsValid)
            {
                // A failed license that still names this product gets a sync with the license
                // server, which may fetch and store a renewed license.
                if (checkResult.Customer.Product == "norsatia")
                {
                    await _sender.Send(new SyncLicenseCommand());
                    return;
                }

                _logger.LogWarning("License is invalid, please provide a valid license");
                Environment.Exit(0);
            }
        }
    }
}
