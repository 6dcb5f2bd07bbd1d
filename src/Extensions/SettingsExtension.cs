/*
 * Formats the listed plugin settings as one comma-separated line of name: value pairs, in a fixed
 * order.
 */
using Resto.Front.Api.ZennoRa.Properties;

namespace Resto.Front.Api.ZennoRa.Extensions {
	public static class SettingsExtension {
		internal static string ToPropertiesString(this Settings settings) {
			return $"last_update: {settings.last_update}, timeout: {settings.timeout}, disable_auto_sync: {settings.disable_auto_sync}, order_source: {settings.order_source}, sales_storage_days: {settings.sales_storage_days}, pin: {settings.pin}";
		}
	}
}
