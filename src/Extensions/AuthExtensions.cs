/*
 * Signs in to the front API with the PIN stored in the plugin settings and returns the resulting
 * credentials.
 */
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.ZennoRa.Logger;

namespace Resto.Front.Api.ZennoRa.Extensions {
	public static class AuthExtensions {

		static readonly PluginLogger _logger = new PluginLogger(nameof(AuthExtensions));

		public static ICredentials AuthenticateByUser(this IOperationService operationService) {
			return operationService.AuthenticateByPin(Properties.Settings.Default.pin);
		}
	}
}
