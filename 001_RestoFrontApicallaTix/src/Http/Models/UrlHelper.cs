/*
 * Same join as UriHelper but returns a string: "a//" and "//b" give "a/b", since all trailing and
 * leading slashes are trimmed first.
 */
using System;

namespace Resto.Front.Api.callaTix.Http.Models
{
    public static class UrlHelper
    {
        public static string CombineUrl(string baseUrl, string relativePath)
        {
            if (baseUrl == null)
                throw new ArgumentNullException(nameof(baseUrl));

            string prefixUrl = baseUrl.TrimEnd('/');
            string suffixUrl = relativePath.TrimStart('/');

            return prefixUrl + "/" + suffixUrl;
        }
    }
}
