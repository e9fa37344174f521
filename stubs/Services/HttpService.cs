// Base of the replacements of outside HTTP services (stubs/Services): a small HttpListener server on loopback.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace Services
{
    public abstract class HttpService
    {
        private HttpListener listener;
        protected NameValueCollection Settings { get; private set; }
        protected Action<string> Log { get; private set; } = _ => { };
        /// <summary>The address the service answers at, ending with '/'.</summary>
        public string Prefix { get; private set; }

        public void Start(string prefix, NameValueCollection settings, Action<string> log)
        {
            Prefix = prefix.EndsWith("/") ? prefix : prefix + "/";
            Settings = settings;
            Log = log ?? Log;
            listener = new HttpListener();
            listener.Prefixes.Add(Prefix);
            listener.Start();
            new Thread(Serve) { IsBackground = true, Name = GetType().Name }.Start();
        }

        public void Stop()
        {
            listener?.Close();
        }

        /// <summary>Reads a setting of this service, written ServiceName.key in the config.</summary>
        protected string Setting(string key, string defaultValue = null) => Settings?[GetType().Name + "." + key] ?? defaultValue;

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            try
            {
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                var path = context.Request.Url.AbsolutePath.Substring(new Uri(Prefix).AbsolutePath.Length);
                Log($"{GetType().Name} <- {context.Request.HttpMethod} {path} {body}");
                Thread.Sleep(DelayOf(path));
                Reply reply;
                lock (this)
                    reply = Handle(context.Request.HttpMethod, path, context.Request.QueryString, context.Request.Headers, body);
                Log($"{GetType().Name} -> {reply.Status} {reply.Body}");
                var bytes = Encoding.UTF8.GetBytes(reply.Body ?? "");
                context.Response.StatusCode = reply.Status;
                // One request a connection: a kept-alive connection that the listener drops can reach a client mid-request.
                context.Response.KeepAlive = false;
                context.Response.ContentType = reply.ContentType;
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception e)
            {
                Log($"{GetType().Name} failed: {e}");
                try { context.Response.StatusCode = 500; context.Response.Close(); } catch (Exception) { }
            }
        }

        /// <summary>How many milliseconds the answer to a request at the path takes (a slow service); none by default.</summary>
        protected virtual int DelayOf(string path) => 0;

        protected abstract Reply Handle(string method, string path, NameValueCollection query, NameValueCollection headers, string body);

        /// <summary>What a guest's phone does: pays what the reference (a payment or an order id) names. Returns what was paid.</summary>
        public virtual string GuestPays(string reference)
        {
            throw new NotSupportedException(GetType().Name + " takes no payment from a guest");
        }

        /// <summary>What a guest's phone does when the guest cancels the payment the reference names.</summary>
        public virtual string GuestCancels(string reference)
        {
            throw new NotSupportedException(GetType().Name + " takes no cancel from a guest");
        }
    }

    public class Reply
    {
        public int Status = 200;
        public string Body;
        public string ContentType = "application/json; charset=utf-8";

        public static Reply Json(object value, int status = 200) => new Reply { Status = status, Body = Newtonsoft.Json.JsonConvert.SerializeObject(value) };
        public static Reply NotFound() => new Reply { Status = 404, Body = "{\"error\":\"not found\"}" };
    }

    /// <summary>The services named in the config (key "service:Name", value the address to listen at), started together.</summary>
    public class ServiceSet
    {
        public readonly Dictionary<string, HttpService> Running = new Dictionary<string, HttpService>(StringComparer.OrdinalIgnoreCase);

        public static ServiceSet Start(NameValueCollection settings, Action<string> log)
        {
            var set = new ServiceSet();
            foreach (var key in settings.AllKeys.Where(k => k.StartsWith("service:")))
            {
                var name = key.Substring("service:".Length);
                var type = typeof(ServiceSet).Assembly.GetType("Services." + name) ?? throw new InvalidOperationException("No service " + name);
                var service = (HttpService)Activator.CreateInstance(type);
                service.Start(settings[key], settings, log);
                set.Running[name] = service;
                log?.Invoke($"Service {name} listening at {service.Prefix}");
            }
            return set;
        }

        public HttpService this[string name] => Running.TryGetValue(name, out var service) ? service : throw new InvalidOperationException("No running service " + name);

        public T Get<T>() where T : HttpService => Running.Values.OfType<T>().First();
    }
}
