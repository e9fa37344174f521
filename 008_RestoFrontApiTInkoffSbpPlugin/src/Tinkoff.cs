/*
 * Client for the bank's JSON API. Init, GetQr, GetState and Cancel each post a request to the
 * method of that name under the configured server URL and deserialize the reply; they return null
 * when Send obtained no reply text. Before serializing, Send stamps every request with the
 * configured terminal key and a SHA-256 token built by GenerateToken. CancelAndReturn links this
 * to Storage: it cancels an order's stored payment and removes the entry on success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Resto.Front.Api.Exceptions;

namespace Resto.Front.Api.TinkoffSBPPlugin
{
    public static class Tinkoff
    {
        public static InitResponse Init(InitRequest request)
        {
            var responseString = Send(request, "Init");
            if (responseString == null)
                return null;
            return JsonConvert.DeserializeObject<InitResponse>(responseString);
        }
        
        public static GetQrResponse GetQr(GetQrRequest request)
        {
            var responseString = Send(request, "GetQr");
            if (responseString == null)
                return null;
            return JsonConvert.DeserializeObject<GetQrResponse>(responseString);
        }
        
        public static StateResponse GetState(StateRequest request)
        {
            var responseString = Send(request, "GetState");
            if (responseString == null)
                return null;
            return JsonConvert.DeserializeObject<StateResponse>(responseString);
        }

        private static string GenerateToken(BaseRequest request)
        {
            var dictionary = new Dictionary<string, string>();
            // Only properties marked with TokenAttribute enter the token. A null value is kept as
            // null and adds nothing when the values are joined.
            foreach (var property in request.GetType().GetProperties())
            {
                var tokenAttribute = property.GetCustomAttributes(typeof(TokenAttribute), true);
                if (tokenAttribute == null || tokenAttribute.Length == 0) continue;
                dictionary.Add(property.Name, property.GetValue(request)?.ToString());
            }

            // The password is added under the key "Password". If a request property of that name
            // is also marked for the token, Add throws, and Send turns that into a null result.
            dictionary.Add("Password", Properties.Settings.Default.password);

            var list = dictionary.ToList();
            // Values are joined in key order: Amount=1000, OrderId=A1, Password=p, TerminalKey=T
            // gives "1000A1pT", which is then hashed. The list is never empty because the password
            // is always added.
            list.Sort((a, b) => a.Key.CompareTo(b.Key));

            var buff = list.Select(a => a.Value)
                .Aggregate((a, b) => a + b);
            return hash(buff);
        }

        private static string hash(string text)
        {
            // UTF-8, as the bank hashes, whatever the machine's ANSI code page.
            var bytes = Encoding.UTF8.GetBytes(text);
            return BitConverter.ToString(new SHA256Managed().ComputeHash(bytes)).Replace("-", "").ToLower();
        }

        private static string Send(in BaseRequest request, string path)
        {
            try
            {
                // The terminal key is set before GenerateToken runs, so its value is present if
                // the request marks it for the token.
                request.TerminalKey = Properties.Settings.Default.terminal;
                request.Token = GenerateToken(request);
                var dataString = JsonConvert.SerializeObject(request);
                // Slashes are trimmed on both sides of the join, so a server value ending in
                // "/v2/" and the path "Init" give ".../v2/Init" with a single slash.
                var url = Properties.Settings.Default.server.TrimEnd('/') + "/" + path.TrimStart('/');

                using var wc = new WebClient();
                wc.Headers.Add("Content-Type", "application/json");
                wc.Encoding = Encoding.UTF8;
                PluginContext.Log.Info(url);
                PluginContext.Log.Info(dataString);
                var responseString = wc.UploadString(url, "POST", dataString);
                PluginContext.Log.Info(responseString);
                return responseString;
            }
            catch (WebException webException)
            {
                PluginContext.Log.Error(webException.ToString());
                using var response = webException.Response;
                var stream = response?.GetResponseStream();
                if (stream != null)
                {
                    // An HTTP error that carries a body returns that body like a normal reply, so
                    // callers deserialize the bank's error response. Only a failure without a
                    // response stream yields null.
                    var responseString = new StreamReader(stream).ReadToEnd();
                    PluginContext.Log.Info(responseString);
                    return responseString;
                }
                else
                    return null;
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error(exception.ToString());
                return null;
            }
        }

        public static void CancelAndReturn(Guid id, bool @throw = false)
        {
            var data = Storage.GetData(id);
            if (data == null)
            {
                if (@throw) throw new PaymentActionFailedException("Data not found");
                return;
            }
            if (data.response == null)
            {
                if (@throw) throw new PaymentActionFailedException("Data not found");
                return;
            }
            var response = Cancel(new CancelRequest() { PaymentId = data.response.PaymentId });
            if (response == null || !response.Success)
            {
                if (@throw) throw new PaymentActionFailedException("Error");
                return;
            }
            // The stored entry is removed only after the bank reports Success. With @throw false,
            // every failure returns quietly and leaves the entry in Storage.
            Storage.RemoveData(id);
        }

        public static CancelResponse Cancel(CancelRequest request)
        {
            var responseString = Send(request, "Cancel");
            if (responseString == null)
                return null;
            return JsonConvert.DeserializeObject<CancelResponse>(responseString);
        }
    }
}
