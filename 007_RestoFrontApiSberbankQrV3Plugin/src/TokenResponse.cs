/*
 * Extends the partial TokenResponse class with a settable created_at timestamp.
 */
using System;
using Newtonsoft.Json;

namespace Resto.Front.Api.SberbankQrV3Plugin
{
    [JsonObject(MemberSerialization.OptOut)]
    public partial class TokenResponse
    {
        public DateTime created_at { get; set; }
    }
}
