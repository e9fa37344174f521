/*
 * Plain holder for a sign-in token and the API address it goes with.
 */
namespace Resto.Front.Api.callaTix.Communication.Models.Auth
{
    public class Auth
    {
        public string Token { get; set; }
        public string ApiUrl { get; set; }
    }
}
