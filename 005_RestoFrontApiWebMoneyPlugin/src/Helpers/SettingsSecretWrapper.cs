using Resto.Front.Api.WebMoneyPlugin.Properties;

namespace Resto.Front.Api.WebMoneyPlugin.Helpers
{
    /// <summary>
    /// The secrets of the settings: the PIN the plugin signs in with and the key requests are signed with.
    /// </summary>
    public static class SettingsSecretWrapper
    {
        public static string Pin => Settings.Default.default_pin;

        public static string SecretKey => Settings.Default.SecretKey;
    }
}
