using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.SberbankQrPlugin.Helpers
{
    /// <summary>
    /// Credentials for what the plug-in changes on its own (payment items, PayOrder, ProcessPrepay):
    /// the sign-in by PIN that the older plug-in made at each of those calls.
    /// </summary>
    public static class CredentialsHelper
    {
        public static ICredentials GetCredentials()
        {
            return PluginContext.Operations.AuthenticateByPin("PIN_PLACEHOLDER");
        }
    }
}
