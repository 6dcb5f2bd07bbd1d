using System;

namespace Resto.Front.Api.ZennoRa.Extensions {
	public static class StringExtension {
		public static string ToShortString(this string str, int showCharsCount = 4) {
			// Null or empty input is returned unchanged.
			if (String.IsNullOrEmpty(str)) {
				return str;
			}
			// Strings too short to shorten, or a non-positive count, are returned whole.
			if (showCharsCount >= str.Length / 2  || showCharsCount <= 0) {
				return str;
			}
			return str.Substring(0, showCharsCount) + ".." + str.Substring(str.Length - showCharsCount, showCharsCount);
		}
	}
}
