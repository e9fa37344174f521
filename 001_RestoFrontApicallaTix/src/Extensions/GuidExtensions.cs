/*
 * Shortens a Guid's 36-character default string to its first and last showCharsCount characters
 * joined by "..". The default of 8 gives 18 characters; counts of 18 or more, or 0 or less, return
 * it whole.
 */
using System;

namespace Resto.Front.Api.callaTix.Extensions
{
    public static class GuidExtensions
    {
        public static string ToTrimString(this System.Guid orderId, int showCharsCount = 8)
        {
            string result = orderId.ToString();
            if (showCharsCount >= result.Length / 2 || showCharsCount <= 0)
                return result;

            return result.Substring(0, showCharsCount) + ".." + result.Substring(result.Length - showCharsCount, showCharsCount);
        }
    }
}
