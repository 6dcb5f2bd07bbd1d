/*
 * Shortens a Guid for display to its first and last few characters, joined by "..".
 */
using System;

namespace Resto.Front.Api.ZennoRa.Extensions {
	public static class GuidExtensions {
		public static string ToTrimString(this Guid orderId, int showCharsCount = 4) {
			string str = orderId.ToString();
			// The default Guid string has 36 characters, so counts of 18 or more, or below 1,
			// return it whole.
			if (showCharsCount >= str.Length / 2 || showCharsCount <= 0) {
				return str;
			}
			return str.Substring(0, showCharsCount) + ".." + str.Substring(str.Length - showCharsCount, showCharsCount);
		}
	}
}
