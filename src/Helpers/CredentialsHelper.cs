/*
 * Finds the front user for a PIN through the host, the same lookup as AuthExtensions. Callers
 * treat null as no user.
 */
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.Plugins.Common.Helpers
{
    public static class CredentialsHelper
    {
        public static ICredentials GetCredentials(string pin)
        {
            return PluginContext.Operations.AuthenticateByPin(pin);
        }
    }
}
