/*
 * Sends an HTML mail over SMTP with the bound MailSettings. If a pickup folder is configured, the
 * mail is written there as a file instead.
 */
using System.Net;
using System.Net.Mail;
using NorsaTia.Infrastructure.Services;
using NorsaTia.Infrastructure.Settings;
using Microsoft.Extensions.Options;

namespace NorsaTia.Infrastructure.Email;

public class MailRequest
{
    public required string To { get; set; }

    public required string Subject { get; set; }

    public required string Body { get; set; }
}

public interface IMailService : ITransientService
{
    Task SendAsync(MailRequest request);
}

public class MailSettings : IAppSettings
{
    public string From { get; set; } = string.Empty;

    public string? DisplayName { get; set; }

    public string? Host { get; set; }

    public int Port { get; set; } = 25;

    public string? UserName { get; set; }

    public string? Password { get; set; }

    public bool EnableSsl { get; set; }

    /// <summary>
    /// When set, mail is written as .eml files to this folder instead of being sent to the SMTP server.
    /// </summary>
    public string? PickupDirectory { get; set; }
}

public class SmtpMailService(IOptions<MailSettings> options) : IMailService
{
    public async Task SendAsync(MailRequest request)
    {
        // Settings are read on every send, so each mail uses the options value current at that
        // moment.
        var settings = options.Value;
        // MailAddress throws on an empty From, which is the default value, so From must be
        // configured before any send.
        using var message = new MailMessage(new MailAddress(settings.From, settings.DisplayName), new MailAddress(request.To))
        {
            Subject = request.Subject,
            Body = request.Body,
            IsBodyHtml = true
        };
        using var client = new SmtpClient(settings.Host, settings.Port) { EnableSsl = settings.EnableSsl };
        // Credentials are set only when a user name is given; otherwise the client connects
        // without them.
        if (!string.IsNullOrWhiteSpace(settings.UserName))
        {
            client.Credentials = new NetworkCredential(settings.UserName, settings.Password);
        }

        if (!string.IsNullOrWhiteSpace(settings.PickupDirectory))
        {
            // CreateDirectory does nothing if the folder already exists. The full path is needed
            // because SmtpClient accepts only an absolute pickup location.
            Directory.CreateDirectory(settings.PickupDirectory);
            client.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
            client.PickupDirectoryLocation = Path.GetFullPath(settings.PickupDirectory);
        }

        await client.SendMailAsync(message);
    }
}
