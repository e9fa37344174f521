using System;
using Newtonsoft.Json;

namespace Resto.Front.Api.SberbankQrV3Plugin
{
    [JsonObject(MemberSerialization.OptOut)]
    public class TokenResponse
    {
        public string access_token { get; set; }
        /// <summary>
        /// Lifetime of the token in seconds. GetToken stores an expiry five seconds shorter than
        /// this, so a token is dropped just before the server would reject it.
        /// </summary>
        public int expires_in { get; set; }
        public string token_type { get; set; }
        public string scope { get; set; }
        public DateTime created_at { get; set; }
    }
}
