/*
 * Proxies a file download: the endpoint checks a URL, refuses hosts that resolve to private,
 * loopback or link-local addresses, then fetches the URL with Flurl and streams the body back with
 * the upstream Content-Type.
 */
using Flurl.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using System.Net;
using System.Net.Sockets;
using NorsaTia.Infrastructure.Extensions;

namespace NorsaTia.Controllers;

public class DownloadController(IStringLocalizer t) : ApiController
{
    private IStringLocalizer _localizer = t;

    [HttpGet, Route("download")]
    public async Task<IActionResult> Download(string url)
    {
        // The prefix check also admits strings such as "httpfoo:", so the scheme comparison below
        // is what limits requests to http and https.
        if (url.IsNullOrWhiteSpace() || !url.StartsWith("http"))
            return BadRequest(_localizer["URL cannot be empty"]);

        var uri = new Uri(url);
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            return BadRequest(_localizer["Only HTTP or HTTPS protocols are supported"]);

        if (await IsPrivateIp(uri.Host))
            return BadRequest(_localizer["Downloading content from private IP addresses is not allowed"]);

        var response = await url.GetAsync();
        var contentType = response.Headers.FirstOrDefault("Content-Type") ?? "application/octet-stream";
        var stream = await response.GetStreamAsync();

        return File(stream, contentType);
    }
    
    private async Task<bool> IsPrivateIp(string host)
    {
        try
        {
            var addresses = await Dns.GetHostAddressesAsync(host);
            foreach (var address in addresses.Select(a => a.IsIPv4MappedToIPv6 ? a.MapToIPv4() : a))
            {
                switch (address.AddressFamily)
                {
                    case AddressFamily.InterNetwork: // IPv4
                        // Check for private IPv4 ranges
                        if (address.ToString().StartsWith("10.") ||
                            address.ToString().StartsWith("127.") ||
                            address.ToString().StartsWith("169.254.") ||
                            address.ToString().StartsWith("0.") ||
                            (address.ToString().StartsWith("172.") && int.TryParse(address.ToString().Split('.')[1], out var second) && second >= 16 && second <= 31) ||
                            address.ToString().StartsWith("192.168."))
                            return true;
                        break;
                    case AddressFamily.InterNetworkV6:
                        // Matches the unique-local fc and fd prefixes, loopback ::1, the
                        // unspecified address :: and link-local addresses.
                        if (address.ToString().StartsWith("fc") || address.ToString().StartsWith("fd") || address.ToString() == "::1" || address.ToString() == "::" || address.IsIPv6LinkLocal)
                            return true;
                        break;
                    default:
                        // Ignore other address families (e.g., Unspecified, NetBios, etc.)
                        continue;
                }
            }

            // Returns true as soon as any resolved address is private; false only when none is.
            return false;
        }
        catch
        {
            // Any failure, including a DNS lookup error, returns false, so the download then
            // proceeds.
            return false;
        }
    }
}
