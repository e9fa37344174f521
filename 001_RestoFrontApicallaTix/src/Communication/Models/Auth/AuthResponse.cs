using Newtonsoft.Json;

namespace Resto.Front.Api.callaTix.Communication.Models.Auth
{
    /// <summary>
    /// Answer of the Pyrus sign-in: the bearer token and the address of the API to call with it.
    /// </summary>
    public class AuthResponse
    {
        [JsonProperty("access_token")]
        public string Token { get; set; }

        [JsonProperty("api_url")]
        public string ApiUrl { get; set; }
    }
}
