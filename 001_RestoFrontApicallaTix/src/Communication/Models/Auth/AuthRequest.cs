using Newtonsoft.Json;

namespace Resto.Front.Api.callaTix.Communication.Models.Auth
{
    /// <summary>
    /// Body of the Pyrus sign-in request.
    /// </summary>
    public class AuthRequest
    {
        [JsonProperty("login")]
        public string Login { get; set; }

        [JsonProperty("security_key")]
        public string SecurityKey { get; set; }
    }
}
