/*
 * String helpers that add a return URL to a link's query string, hash text with MD5 into lowercase
 * hex, and build the cache key for email verification codes.
 */
using System.Security.Cryptography;
using System.Text;
using Flurl;

namespace NorsaTia.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// A null, empty or whitespace returnUrl leaves url unchanged; otherwise Flurl sets the
        /// returnUrl query parameter, replacing any existing one and encoding the value.
        /// </summary>
        public static string WithReturnUrl(this string url, string returnUrl)
        {
            if (string.IsNullOrWhiteSpace(returnUrl))
            {
                return url;
            }

            return new Url(url).SetQueryParam("returnUrl", returnUrl).ToString();
        }

        public static string WithReturnCurrentUrl(this string url)
        {
            var context = ServicesHelper.CurrentHttpContext;
            if (context == null)
            {
                return url;
            }

            // Path plus query string of the current request, so path "/apps" with query "?id=1"
            // gives "/apps?id=1".
            var targetUrl = $"{context?.Request.Path}{context?.Request.QueryString}";

            return WithReturnUrl(url, targetUrl);
        }

        public static string ComputeMD5(this string input)
        {
            var hashBytes = MD5.HashData(Encoding.UTF8.GetBytes(input));

            var sb = new StringBuilder();
            for (var i = 0; i < hashBytes.Length; i++)
            {
                // "x2" writes two lowercase hex digits per byte, so the 16-byte hash becomes a
                // 32-character string.
                sb.Append(hashBytes[i].ToString("x2"));
            }

            return sb.ToString();
        }

        public static string GetEmailVerficationCacheKey(this string email)
        {
            // Lowercasing makes addresses that differ only in letter case share one key; ToLower
            // uses the current culture.
            return $"email-verification-code:{email.ToLower()}";
        }
    }
}
