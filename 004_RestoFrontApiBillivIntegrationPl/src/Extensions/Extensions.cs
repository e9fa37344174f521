using System;
using System.Text.RegularExpressions;

namespace Resto.Front.Api.BillivIntegrationPlugin.Extensions
{
    /// <summary>
    /// Conversions for the Billiv requests and answers.
    /// </summary>
    static class Extensions
    {
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private static readonly Regex Url = new Regex(@"https?://[^\s""'<>]+", RegexOptions.IgnoreCase);

        /// <summary>
        /// The first http or https link in the service's answer (JSON-escaped slashes read as
        /// slashes), or an empty string when the answer holds none, e.g. an error answer.
        /// </summary>
        internal static string GetURL(this string response)
        {
            var match = Url.Match((response ?? string.Empty).Replace("\\/", "/"));
            return match.Success ? match.Value : string.Empty;
        }

        /// <summary>
        /// Whole seconds since 1970-01-01 UTC. A local or unspecified time is taken as local time.
        /// </summary>
        internal static int TimeToUnix(this DateTime dateTime)
        {
            return (int)(dateTime.ToUniversalTime() - UnixEpoch).TotalSeconds;
        }
    }
}
