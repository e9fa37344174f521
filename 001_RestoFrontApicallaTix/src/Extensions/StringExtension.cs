/*
 * Shortens a string to its first and last showCharsCount characters joined by "..":
 * "abcdefghijklmnopqrst" with 8 becomes "abcdefgh..mnopqrst". Null, empty, counts of at least half
 * the length, or counts of 0 or less return it unchanged.
 */
namespace Resto.Front.Api.callaTix.Extensions
{
    public static class StringExtension
    {
        public static string ToShortString(this string str, int showCharsCount = 8)
        {
            if (string.IsNullOrEmpty(str))
                return str;

            if (showCharsCount >= str.Length / 2 || showCharsCount <= 0)
                return str;

            return str.Substring(0, showCharsCount) + ".." + str.Substring(str.Length - showCharsCount, showCharsCount);
        }
    }
}
