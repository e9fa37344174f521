/*
 * Sends plugin payloads as JSON to the remote API whose base URL and key come from settings, and
 * returns a text result taken from the response. Send picks an endpoint from the runtime type of
 * its argument, then blocks on SendAsync. SendAsync serializes the payload, posts it, logs
 * non-success statuses and turns any exception into an empty string. Base address, timeout and the
 * two default headers are set once in the constructor, so every request from one instance shares
 * them.
 */
using Newtonsoft.Json;
using Resto.Front.Api.BillivIntegrationPlugin.Extensions;
using Resto.Front.Api.BillivIntegrationPlugin.Models;
using Resto.Front.Api.BillivIntegrationPlugin.Properties;
using System;
using System.Linq;
using Resto.Front.Api.BillivIntegrationPlugin.Resources;
using Resto.Front.Api.Exceptions;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Resto.Front.Api.BillivIntegrationPlugin
{
    internal class BillivHttpClient
    {
        private const string APPLICATION_JSON = "application/json";

        private protected HttpClient _httpClient = new HttpClient();
        /// <summary>
        /// Field initializers run before the constructor body, so an invalid URL setting throws
        /// here before the API key is checked.
        /// </summary>
        private protected readonly Uri _serverBillivUrl = VerifyUri(Settings.Default.BillivUrl);

        internal BillivHttpClient()
        {
            PluginContext.Log.InfoFormat("Initializing  BillivHttpClient http client...");
            if (string.IsNullOrEmpty(Settings.Default.BillivAPIKey))
            {
                throw new PluginSettingsException("APIKey setting is not set in app.config");
            }
            _httpClient.BaseAddress = _serverBillivUrl;
            _httpClient.Timeout = TimeSpan.FromSeconds(30);
            _httpClient.DefaultRequestHeaders.Add("Accept", APPLICATION_JSON);
            // Added as a default header, so every request carries the key without SendAsync
            // touching headers.
            _httpClient.DefaultRequestHeaders.Add("X-API-Key", Settings.Default.BillivAPIKey);
            PluginContext.Log.InfoFormat("BillivHttpClient initialized");
        }

        internal string Send<T>(T request)
        {
            // A Ticket goes to get_qrcode with query parameters; merchant_id is the same
            // DepartmentId that MerchantRegistrationDataBuilder sends as the merchant id at
            // registration.
            if (request is Ticket)
            {
                var devices = PluginContext.Operations.GetHostTerminalPointsOfSale();
                // Only the first point of sale's cash register is used as location_id.
                var deviceId = devices.FirstOrDefault().CashRegister.Id.ToString();
                var departmentId = PluginContext.Operations.GetHostRestaurant().DepartmentId;
                var url = $"get_qrcode?location_id={deviceId}&merchant_id={departmentId}";
                return SendAsync(url, HttpMethod.Post, request).Result;
            }
            else if (request is MerchantRegistrationData)
            {
                var url = $"register_merchant";
                return SendAsync(url, HttpMethod.Post, request).Result;
            }
            else
            {
                // Any other type is logged and yields an empty string, the same result callers get
                // when a request fails.
                PluginContext.Log.Error(request?.GetType().Name + " " + Resource.NotSupported);
                return string.Empty;
            }
        }

        private async Task<string> SendAsync<T>(string url, HttpMethod method, T content)
        {
            try
            {
                PluginContext.Log.Info("SendAsync :: content is " + JsonConvert.SerializeObject(content, Formatting.Indented));
                 var serializedContent = JsonConvert.SerializeObject(content);
                 // The base address and url are joined as plain strings, which relies on the
                 // trailing slash VerifyUri guarantees.
                 var requestMessage = new HttpRequestMessage(method, _httpClient.BaseAddress.ToString() + url);
                if(serializedContent != null)
                    requestMessage.Content = new StringContent(serializedContent, Encoding.UTF8, APPLICATION_JSON);

                 var result  = await _httpClient.SendAsync(requestMessage);

                // A failed status is only logged; the body is still read and passed on below.
                if(result.IsSuccessStatusCode == false)
                    PluginContext.Log.Info("SendAsync :: errorResponse is " + result.StatusCode + " " + result.ReasonPhrase);

                return result.Content.ReadAsStringAsync().Result.GetURL();
            }
            catch (Exception exp)
            {
                PluginContext.Log.ErrorFormat("An error has occurred while requesting Obdetra API: {0} ", exp.Message + Environment.NewLine + exp.InnerException?.Message);
                return string.Empty;
            }
        }

        private static Uri VerifyUri(string uriName)
        {
            if (!uriName.EndsWith("/"))
            {
                uriName += "/";
            }

            // Only absolute http or https URLs pass; anything else, such as a relative path or an
            // ftp address, throws a settings exception.
            if (Uri.TryCreate(uriName, UriKind.Absolute, out Uri serverUri) &&
                    (serverUri.Scheme == Uri.UriSchemeHttps || serverUri.Scheme == Uri.UriSchemeHttp))
            {
                return serverUri;
            }
            else
            {
                PluginContext.Log.ErrorFormat("Check CALVAVEXTwilioPlugin setting in app.config");
                throw new PluginSettingsException(Resource.Check_BillivTwilioPlugin_setting_in_app_config);
            }
        }

    }
}
