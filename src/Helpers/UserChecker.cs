/*
 * Checks that the user id saved in plugin settings is set and still resolves to a user.
 */
using Resto.Front.Api.ZennoRa.Properties;
using System;

namespace Resto.Front.Api.ZennoRa.Helpers
{
    public static class UserChecker
    {
        public static bool IsUserValid()
        {
            if (Settings.Default.user_id == Guid.Empty)
                return false;

            // A non-empty id still fails when the lookup returns null.
            if (PluginContext.Operations.TryGetUserById(Settings.Default.user_id) == null)
                return false;

            return true;
        }
    }
}
