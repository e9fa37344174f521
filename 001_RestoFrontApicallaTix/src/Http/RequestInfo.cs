/*
 * Carries the optional parts of a single request to BaseHttpClient.SendRequestByMethod: the query
 * string, extra headers, a body object, the name of a response header to read back, and a logging
 * override. Properties have private setters, so values are fixed at construction; only the
 * five-argument constructor sets HeaderName.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.callaTix.Http
{
    public class RequestInfo
    {
        public RequestInfo() { }

        public RequestInfo(
            string query,
            Dictionary<string, string> headers,
            object data,
            string headerName,
            bool? log = null)
        {
            Query = query;
            Headers = headers;
            Data = data;
            HeaderName = headerName;
            Log = log;
        }

        public RequestInfo(bool log)
        {
            Log = log;
        }

        public RequestInfo(string query)
        {
            Query = query;
        }

        public RequestInfo(object data)
        {
            Data = data;
        }

        public RequestInfo(Dictionary<string, string> headers)
        {
            Headers = headers;
        }

        public RequestInfo(object data, Dictionary<string, string> headers = null)
        {
            Headers = headers;
            Data = data;
        }

        /// <summary>
        /// Chosen by calls such as new RequestInfo(data, log) with a bool? log; a null Log falls
        /// back to the client's logging flag.
        /// </summary>
        public RequestInfo(object data, bool? log = null)
        {
            Log = log;
            Data = data;
        }

        public string Query { get; private set; }
        public Dictionary<string, string> Headers { get; private set; }
        public object Data { get; private set; }
        public string HeaderName { get; private set; }
        public bool? Log { get; private set; }
    }
}
