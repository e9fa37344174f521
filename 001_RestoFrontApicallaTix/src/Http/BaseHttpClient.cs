/*
 * Sends synchronous JSON HTTP requests for derived API clients. The protected Get, Put, Post,
 * Delete and Head helpers all funnel into SendRequestByMethod. It joins the base URL and path (or
 * takes the path alone when SkipBaseUrl is set), serializes the body with SerializerSettings, and
 * adds headers from AddDefaultHeadersToRequest and then from RequestInfo. It sends through a new
 * HttpClient and converts the body to T. Transport exceptions are logged, not thrown, so callers
 * get a default result and status 300 (MultipleChoices), which is outside the success set;
 * per-call logging follows RequestInfo.Log, else the constructor flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using Resto.Front.Api.callaTix.Json;
using static Resto.Front.Api.PyrusTaskServiceWindowPlugin.Json.JsonExtensions;
using Resto.Front.Api.PyrusTaskServiceWindowPlugin.Logger;

namespace Resto.Front.Api.callaTix.Http
{
    public abstract class BaseHttpClient : IDisposable
    {
        /// <summary>
        /// When true, the relative path is used as the full URL, the base URL is ignored, and the
        /// empty-base check is skipped.
        /// </summary>
        protected bool SkipBaseUrl;

        private readonly string _url;
        protected readonly string Name;
        protected readonly JsonSerializerSettings SerializerSettings;

        /// <summary>
        /// Client-wide logging default; a non-null RequestInfo.Log overrides it for a single
        /// request.
        /// </summary>
        private readonly bool _log;
        /// <summary>
        /// Set at the end of the constructor; while it is false, SendRequestByMethod logs an error
        /// and returns default without sending.
        /// </summary>
        public bool IsInitialized { get; private set; }

        // Допустимые статус-коды
        private readonly HashSet<HttpStatusCode> _successStatusCodes = new HashSet<HttpStatusCode>
        {
            HttpStatusCode.OK,
            HttpStatusCode.Created,
            HttpStatusCode.Accepted,
            HttpStatusCode.NoContent
        };

        /// <summary>
        /// The constructor replaces this initializer, turning a null argument into an empty
        /// collection, so handler setup never receives null.
        /// </summary>
        private readonly X509Certificate2Collection _certificates = new X509Certificate2Collection();

        public BaseHttpClient(string name, // Имя
            string baseUrl, // Базовый URL
            bool log = false,
            JsonSerializerSettings jsonSerializerSettings = null, // Сериализатор
            X509Certificate2Collection certificates = null // Сертификаты
            )
        {
            // Appends a trailing slash so base and path join cleanly: "srv/api" plus "tasks" gives
            // "srv/api/tasks". A null base stays null because the ?. comparison yields null, not
            // false.
            if (baseUrl?.EndsWith("/") == false)
            {
                baseUrl += "/";
            }

            _url = baseUrl;
            Name = name;
            // Falls back to JsonSettings.Default, which skips null values and ignores reference
            // loops.
            SerializerSettings = jsonSerializerSettings ?? JsonSettings.Default;

            _log = log;
            _certificates = certificates ?? new X509Certificate2Collection();
            IsInitialized = true;
        }

        public virtual void Dispose() { }

        #region Query Requests

        /// <summary>
        /// The query is passed without a leading '?', which SendRequestByMethod adds when the query
        /// is non-empty.
        /// </summary>
        protected T Get<T>(string relativePath, out HttpStatusCode statusCode, bool? log = null, string query = null)
        {
            return SendRequestByMethod<T>(HttpMethod.Get, relativePath, out statusCode, out _,
                new RequestInfo(query, null, null, null, log));
        }

        /// <summary>
        /// This overload builds the query through QueryBuilder, which drops blank keys or values. A
        /// caller passing null as the last argument must name it (query: or queryParams:), or the
        /// two Get overloads are ambiguous.
        /// </summary>
        protected T Get<T>(string relativePath, out HttpStatusCode statusCode, bool? log = null,
            Dictionary<string, string> queryParams = null)
        {
            return SendRequestByMethod<T>(HttpMethod.Get, relativePath, out statusCode, out _,
                new RequestInfo(QueryBuilder.BuildQuery(queryParams), null, null, null, log));
        }

        protected bool Put(string relativePath, out string response, object data = null, bool? log = null,
            Dictionary<string, string> headers = null)
        {
            // The raw body comes back as a string, or null when the request threw.
            response = SendRequestByMethod<string>(HttpMethod.Put, relativePath, out var statusCode, out _,
                new RequestInfo(null, headers, data, null, log));

            // True only for 200, 201, 202 or 204.
            return _successStatusCodes.Contains(statusCode);
        }

        protected T Put<T>(string relativePath, out HttpStatusCode statusCode, object data = null, bool? log = null,
            Dictionary<string, string> headers = null)
        {
            return SendRequestByMethod<T>(HttpMethod.Put, relativePath, out statusCode, out _,
                new RequestInfo(null, headers, data, null, log));
        }

        #endregion

        #region Body Requests

        protected bool Post(string relativePath, object data = null)
        {
            // Discards the status code; true only for a success code.
            return Post(relativePath, out _, data);
        }

        protected bool Post(string relativePath, out HttpStatusCode statusCode, object data = null, bool? log = null)
        {
            SendRequestByMethod<string>(HttpMethod.Post, relativePath, out statusCode, out _,
                new RequestInfo(data, log));

            return _successStatusCodes.Contains(statusCode);
        }

        /// <summary>
        /// Отправить данные на сервер с получением ответа в типе <see cref="T"/>
        /// </summary>
        protected T Post<T>(string relativePath, object data = null, bool? log = null)
        {
            // RequestInfo is a closer match than object, so this calls the RequestInfo overload
            // below, not the data/log one.
            return Post<T>(relativePath, out _, new RequestInfo(data, log));
        }

        /// <summary>
        /// Отправить данные на сервер с получением ответа в типе <see cref="T"/>
        /// </summary>
        protected T Post<T>(string relativePath, out HttpStatusCode statusCode, object data = null,
            bool? log = null)
        {
            return SendRequestByMethod<T>(HttpMethod.Post, relativePath, out statusCode, out _,
                new RequestInfo(data, log));
        }

        protected T Post<T, TOut>(string relativePath, out TOut headerData, RequestInfo requestInfo)
        {
            // Reads the response header named by requestInfo.HeaderName into headerData and
            // discards the status code.
            return Post<T, TOut>(relativePath, out _, out headerData, requestInfo);
        }

        protected T Post<T>(string relativePath, out HttpStatusCode statusCode, RequestInfo requestInfo)
        {
            return SendRequestByMethod<T>(HttpMethod.Post, relativePath, out statusCode, out _, requestInfo);
        }

        protected T Post<T, TOut>(string relativePath, out HttpStatusCode statusCode, out TOut headerData,
            RequestInfo requestInfo)
        {
            var result =
                SendRequestByMethod<T>(HttpMethod.Post, relativePath, out statusCode, out var data, requestInfo);

            try
            {
                // With no HeaderName, or when the header is absent, data is null, so headerData is
                // default and no conversion is tried.
                if (string.IsNullOrEmpty(data))
                {
                    headerData = default;
                    return result;
                }

                // Unwraps Nullable, so header "42" with TOut int? converts through int to 42; a
                // value such as "abc" throws, is logged below, and gives default.
                var targetType = Nullable.GetUnderlyingType(typeof(TOut)) ?? typeof(TOut);
                headerData = (TOut)Convert.ChangeType(data, targetType);
            }
            catch (Exception exception)
            {
                headerData = default;
                _logger.Error($"Error on convert header data '{data}' to type {typeof(TOut).Name}", exception, nameof(Post));
            }

            return result;
        }

        /// <summary>
        /// Удаление
        /// </summary>
        protected HttpStatusCode Delete(string relativePath, Dictionary<string, string> headers = null)
        {
            // Returns the raw status code, which is 300 (MultipleChoices) when the request threw.
            SendRequestByMethod<string>(HttpMethod.Delete, relativePath, out var statusCode, out _,
                new RequestInfo(headers: headers));

            return statusCode;
        }

        /// <summary>
        /// Получить размер запрошенного контента
        /// </summary>
        protected long? Head(string relativePath, out HttpStatusCode statusCode)
        {
            // For HEAD, the response string is the Content-Length header value, so a missing
            // length or a failed request gives null.
            var response = SendRequestByMethod<string>(HttpMethod.Head, relativePath, out statusCode, out _);

            if (!long.TryParse(response, out var result))
            {
                return null;
            }

            return result;
        }

        #endregion
    
    
        /// <summary>
        /// Отправить запрос на сервер
        /// </summary>
        protected T SendRequestByMethod<T>(
            HttpMethod method,
            string relativePath,
            out HttpStatusCode statusCode,
            out string headerData,
            RequestInfo requestInfo = null)
        {
            // Preset to 300 (MultipleChoices), outside the success set, so a request that throws
            // before any response counts as failed.
            statusCode = HttpStatusCode.MultipleChoices;
            headerData = null;
            // A null RequestInfo means no query, headers, body, header name or log override.
            requestInfo ??= new RequestInfo();

            if (!IsInitialized)
            {
                _logger.Error($"Request to '{relativePath}' failed: Client '{Name}' not initialized", null,
                    nameof(SendRequestByMethod));
                return default;
            }

            var log = requestInfo.Log ?? _log;

            // Checked only when paths are joined to the base URL.
            if (string.IsNullOrEmpty(_url) && !SkipBaseUrl)
                throw new ArgumentException("Url is not defined!");

            if (string.IsNullOrEmpty(relativePath))
                throw new ArgumentException("Relative path is not defined!");

            string responseString = null;
            byte[] response = null;

            // Strips one leading slash because the base URL already ends with one.
            if (relativePath.StartsWith("/")) relativePath = relativePath.Substring(1);
            // Example: base "srv/api/", path "/tasks" and query "a=1" give "srv/api/tasks?a=1"; an
            // empty query adds nothing, because concatenating null adds an empty string.
            string url = SkipBaseUrl
                ? relativePath + (string.IsNullOrEmpty(requestInfo.Query) ? null : ("?" + requestInfo.Query))
                : _url + relativePath + (string.IsNullOrEmpty(requestInfo.Query) ? null : ("?" + requestInfo.Query));
            string json = null;

            try
            {
                // Kept in a variable declared outside the try so the catch block can log the body
                // that was being sent.
                json = requestInfo.Data == null
                    ? null
                    : requestInfo.Data.ToJson(SerializerSettings);

                // A new handler and HttpClient are created per request; disposing the client also
                // disposes the handler, which carries the client certificates.
                var handler = new HttpClientHandler();

                if (_certificates != null)
                {
                    handler.ClientCertificates.AddRange(_certificates);
                }

                using (var client = new HttpClient(handler))
                {
                    using (var content = GetHttpContent(json, requestInfo))
                    {
                        using (var request = new HttpRequestMessage(method, url))
                        {
                            // Default headers are added first and per-request headers after them;
                            // a header name that cannot go on a request makes Add throw, which the
                            // catch logs.
                            AddDefaultHeadersToRequest(request.Headers);
                            if (requestInfo.Headers?.Any() == true)
                            {
                                foreach (var header in requestInfo.Headers)
                                {
                                    request.Headers.Add(header.Key, header.Value);
                                }
                            }

                            // Null when there is no Data, so requests without a body send no
                            // content.
                            request.Content = content;

                            if (log)
                            {
                                if (json == null)
                                {
                                    _logger.Info($"Send '{method.Method.ToUpper()}' request to address '{url}'.",
                                        nameof(SendRequestByMethod));
                                }
                                else
                                {
                                    _logger.Info(
                                        $"Send '{method.Method.ToUpper()}' request to address '{url}'. SendData: {json}",
                                        nameof(SendRequestByMethod));
                                }
                            }

                            // Blocks on the async send; the method is synchronous throughout.
                            using (var httpResponse = client.SendAsync(request).GetAwaiter().GetResult())
                            {
                                statusCode = httpResponse.StatusCode;

                                // byte[] results keep the raw bytes and leave responseString null,
                                // so the completion log shows <EMPTY> for them.
                                if (typeof(T) == typeof(byte[]))
                                {
                                    response = httpResponse.Content.ReadAsByteArrayAsync()
                                        .GetAwaiter().GetResult();
                                }
                                else
                                {
                                    // HEAD reads Content-Length instead of a body, which Head then
                                    // parses to a long.
                                    responseString = method == HttpMethod.Head
                                        ? httpResponse.Content?.Headers?.ContentLength?.ToString()
                                        : httpResponse.Content.ReadAsStringAsync()
                                            .GetAwaiter().GetResult();
                                }

                                // Looks only in the response headers, not in content headers such
                                // as Content-Type, and keeps the first value.
                                if (!string.IsNullOrEmpty(requestInfo.HeaderName) &&
                                    httpResponse.Headers.TryGetValues(requestInfo.HeaderName, out var headerValues))
                                {
                                    headerData = headerValues.FirstOrDefault();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Logs the innermost exception, the same walk as GetInnerException; statusCode
                // stays at its preset 300.
                while (exception.InnerException != null)
                    exception = exception.InnerException;
                //Log
                if (log)
                {
                    if (json == null)
                    {
                        _logger.Error($"Exception while '{method.Method.ToUpper()}' request to address '{url}'.", exception,
                            nameof(SendRequestByMethod));
                    }
                    else
                    {
                        _logger.Error(
                            $"Exception while '{method.Method.ToUpper()}' request to address '{url}'. SendData: {json}",
                            exception, nameof(SendRequestByMethod));
                    }
                }
            }

            //Log
            if (log)
            {
                // Success codes are logged at Info; anything else, including the preset 300 after
                // an exception, is logged at Warn.
                if (_successStatusCodes.Contains(statusCode))
                {
                    _logger.Info(
                        $"'{method.Method.ToUpper()}' request completed. Path: {url}, StatusCode: {statusCode}, Response: {(string.IsNullOrEmpty(responseString) ? "<EMPTY>" : responseString)}",
                        nameof(SendRequestByMethod));
                }
                else
                {
                    _logger.Warn(
                        $"'{method.Method.ToUpper()}' request completed. Path: {url}, StatusCode: {statusCode}, Response: {(string.IsNullOrEmpty(responseString) ? "<EMPTY>" : responseString)}",
                        null, nameof(SendRequestByMethod));
                }
            }

            // A success status with no body returns default: 204 NoContent gives null for T
            // string, not an empty string.
            var nullableResult = _successStatusCodes.Contains(statusCode) && string.IsNullOrEmpty(responseString) &&
                                 response == null;

            if (nullableResult) return default;
            // Non-success responses still return their body here as a string or bytes, so callers
            // must check statusCode to tell errors apart.
            if (typeof(T) == typeof(string)) return (T)(object)responseString;
            if (typeof(T) == typeof(byte[])) return (T)(object)response;

            try
            {
                // Any other T is deserialized with SerializerSettings even for error statuses; a
                // body that does not match T is logged and gives default.
                return !string.IsNullOrEmpty(responseString)
                    ? JsonConvert.DeserializeObject<T>(responseString, SerializerSettings)
                    : default;
            }
            catch (Exception exception)
            {
                _logger.Warn(
                    $"Error on deserialize request data '{responseString}' to type {typeof(T).Name}", exception,
                    nameof(SendRequestByMethod));
                return default;
            }
        }

        /// <summary>
        /// Hook for derived clients to add headers to every request; empty here.
        /// </summary>
        protected virtual void AddDefaultHeadersToRequest(HttpRequestHeaders headers) { }

        private HttpContent GetHttpContent(string json, RequestInfo requestInfo)
        {
            // Returns null when there is no Data; otherwise the body is UTF-8 JSON.
            if (requestInfo.Data == null) return null;

            // ContentLength is set to the UTF-8 byte count, not the character count: "é" is one
            // character but two bytes.
            var jsonBytes = string.IsNullOrEmpty(json) ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(json);

            return new StringContent(json, Encoding.UTF8, "application/json")
            {
                Headers = { ContentLength = jsonBytes.Length }
            };
        }
        /// <summary>
        /// Static and shared by all instances; used both in SendRequestByMethod and for header
        /// conversion errors in Post.
        /// </summary>
        private static readonly PluginLogger _logger = new PluginLogger(nameof(BaseHttpClient));
    }
}
