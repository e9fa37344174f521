/*
 * Wraps three calls to the Pyrus API on top of BaseHttpClient. The constructor passes an empty
 * base URL and sets SkipBaseUrl, so every URL given here is used as a full address. Auth must run
 * first: it stores the returned token in _token, and the AddDefaultHeadersToRequest override then
 * sends it as a Bearer header on later requests from the same instance. Each call throws
 * ApplicationException when the base client returns null, which happens when the request throws,
 * the body is empty, or the body fails to deserialize.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using Resto.Front.Api.callaTix.Communication.Models.Auth;
using Resto.Front.Api.callaTix.Communication.Models.Forms;
using Resto.Front.Api.callaTix.Communication.Models.Pyrus;
using Resto.Front.Api.callaTix.Communication.Models.Task;
using Resto.Front.Api.callaTix.Http;

namespace Resto.Front.Api.callaTix.Communication
{
    public class PyrusApiClient : BaseHttpClient
    {
        /// <summary>
        /// Set only by Auth; while it is null or empty, no Authorization header is added.
        /// </summary>
        private string _token;

        public PyrusApiClient(
            string name, // Имя
            JsonSerializerSettings jsonSerializerSettings = null) : base(name, "", true, jsonSerializerSettings)
        {
            SkipBaseUrl = true;
        }

        public Communication.Models.Auth.Auth Auth(string url, string login, string key)
        {
            var request = new AuthRequest { Login = login, SecurityKey = key };
            // Passing log false overrides the client-wide logging switched on in the constructor,
            // so the request body and response for this call are not logged.
            var response = Post<AuthResponse>(url, request, false);
            if (response == null)
                throw new ApplicationException("Auth response is null");

            // Keeping the token authenticates later GetForms and GetTasks calls on this instance;
            // a null or empty Token leaves those requests without the header.
            _token = response.Token;
            return new Communication.Models.Auth.Auth
            {
                Token = response.Token,
                ApiUrl = response.ApiUrl
            };
        }

        public FormsInfo GetForms(string url)
        {
            var response = Get<GetFormsResponse>(url, out _, query: null);
            if (response == null)
                throw new ApplicationException("Form response is null");

            return new FormsInfo
            {
                Forms = response.Forms
            };
        }

        public TasksInfo GetTasks(string url, string crmId, int accountIdFieldId)
        {
            // Builds a filter such as fld12=eq.4711 for accountIdFieldId 12 and crmId 4711;
            // QueryBuilder joins it into the query string after '?'.
            var queryParams = new Dictionary<string, string>
            {
                { $"fld{accountIdFieldId}", "eq." + crmId }
            };

            var response = Get<GetTasksResponse>(url, out _, queryParams: queryParams);
            if (response == null)
                throw new ApplicationException("Tasks response is null");

            return new TasksInfo
            {
                Tasks = response.Tasks
            };
        }

        protected override void AddDefaultHeadersToRequest(HttpRequestHeaders headers)
        {
            // Runs before SendRequestByMethod adds per-request headers, so the token header is
            // always the first one added.
            if (!string.IsNullOrEmpty(_token))
            {
                headers.Add("Authorization", $"Bearer {_token}");
            }

            base.AddDefaultHeadersToRequest(headers);
        }
    }
}
