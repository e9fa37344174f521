/*
 * Builds a query string without the leading '?': {fld12: "eq.4711", x: ""} gives "fld12=eq.4711",
 * dropping pairs with a blank key or value. Keys and values are joined as given without URL
 * escaping, and a null or empty dictionary gives an empty string.
 */
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api.callaTix.Http
{
    public static class QueryBuilder
    {
        public static string BuildQuery(Dictionary<string, string> parameters)
        {
            var result = string.Empty;
            if (parameters != null && parameters.Count() > 0)
            {
                result = string.Join("&", parameters.Where(kvp => !string.IsNullOrWhiteSpace(kvp.Key) &&
                                                                  !string.IsNullOrWhiteSpace(kvp.Value))
                    .Select(kvp => $"{kvp.Key}={kvp.Value}"));
            }

            return result;
        }
    }
}
