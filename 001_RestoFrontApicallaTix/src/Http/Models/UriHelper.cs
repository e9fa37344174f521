/*
 * Joins a base and relative path with exactly one slash and parses the result as a Uri: "srv/" and
 * "/a" become "srv/a". A null base throws ArgumentNullException.
 */
using System;

namespace Resto.Front.Api.callaTix.Http.Models
{
    public static class UriHelper
    {
        public static Uri CombineUri(string baseUrl, string relativePath)
        {
            if (baseUrl == null)
                throw new ArgumentNullException(nameof(baseUrl));

            string prefixUrl = baseUrl.TrimEnd('/');
            string suffixUrl = relativePath.TrimStart('/');

            return new Uri(prefixUrl + "/" + suffixUrl);
        }
    }
}
