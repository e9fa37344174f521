/*
 * Null-tolerant emptiness checks: IsAny is false for a null or empty collection, and IsNullOrEmpty
 * is its negation, so null counts as empty.
 */
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api.callaTix.Extensions
{
    public static class IEnumerableExtension
    {
        public static bool IsAny<T>(this IEnumerable<T> collection)
        {
            if (collection == null) return false;

            return collection.Any();
        }

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> collection)
        {
            return !collection.IsAny();
        }
    }
}
