/*
 * Shortens a string to its first and last showCharsCount characters joined by two dots. Example:
 * "abcdefghij" with 4 gives "abcd..ghij", while a 9-character string stays whole because 4 >= 9 /
 * 2 in integer division.
 */
namespace Resto.Front.Api.ZennoRa.Extensions
{
    public static class StringExtension
    {
        public static string ToShortString(this string str, int showCharsCount = 4)
        {
            if (string.IsNullOrEmpty(str))
            {
                return str;
            }
            if (showCharsCount >= str.Length / 2 || showCharsCount <= 0)
            {
                return str;
            }
            return $"{str.Substring(0, showCharsCount)}..{str.Substring(str.Length - showCharsCount, showCharsCount)}";
        }
    }
}
