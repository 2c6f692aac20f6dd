// Stand-in for the OWIN self-host (Owin, Microsoft.Owin.Hosting), which is not served here:
// WebApp.Start runs the startup class and serves its Web API configuration with HttpListener.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Hosting;
using Owin;

namespace Owin
{
    /// <summary>
    /// Lets a startup class run as it would under Katana's WebApp.Start: its
    /// Configuration(IAppBuilder) method is found by reflection and invoked, UseWebApi records the
    /// HttpConfiguration in the builder's properties, and Start then serves that configuration
    /// through ListenerHost. Unlike OWIN, IAppBuilder here has only Properties, with no Use or
    /// Build, so there is no middleware pipeline and Web API is the only thing served. An exception
    /// from the startup is rethrown unwrapped, keeping its original stack.
    /// </summary>
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }
    }

    public static class WebApiAppBuilderExtensions
    {
        internal const string ConfigurationKey = "webapi.HttpConfiguration";

        /// <summary>
        /// Unlike the Web API OWIN extension, this adds no middleware. It only stores the
        /// configuration under the key that Start reads back, so a second call replaces the first.
        /// </summary>
        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration configuration)
        {
            app.Properties[ConfigurationKey] = configuration;
            return app;
        }
    }
}

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        public static IDisposable Start<TStartup>(string url)
        {
            MethodInfo configure = typeof(TStartup).GetMethod(
                "Configuration", BindingFlags.Public | BindingFlags.Instance, null,
                new[] { typeof(IAppBuilder) }, null);

            var builder = new AppBuilder();
            object startup = Activator.CreateInstance(typeof(TStartup));
            try
            {
                configure.Invoke(startup, new object[] { builder });
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }

            var configuration = (HttpConfiguration)builder.Properties[WebApiAppBuilderExtensions.ConfigurationKey];
            return new ListenerHost(configuration, url.EndsWith("/") ? url : url + "/");
        }

        private sealed class AppBuilder : IAppBuilder
        {
            private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

            public IDictionary<string, object> Properties
            {
                get { return properties; }
            }
        }
    }

    // Accepts requests on a background thread and hands each one, in its own task, to Web API's
    // HttpServer. Dispose lets running requests finish (up to 5 seconds), closes the listener,
    // which ends the accept loop, then disposes the server.
    internal sealed class ListenerHost : IDisposable
    {
        // Headers that HttpListener writes itself; ContentLength64 is set from the body instead.
        private static readonly HashSet<string> ListenerHeaders = new HashSet<string>(
            new[] { "Content-Length", "Transfer-Encoding", "Connection", "Keep-Alive" },
            StringComparer.OrdinalIgnoreCase);

        private readonly HttpListener listener = new HttpListener();
        private readonly HttpMessageInvoker invoker;
        private readonly Thread acceptThread;
        private volatile bool stopping;
        private int activeRequests;

        public ListenerHost(HttpConfiguration configuration, string prefix)
        {
            invoker = new HttpMessageInvoker(new HttpServer(configuration), true);
            try
            {
                listener.Prefixes.Add(prefix);
                listener.Start();
            }
            catch
            {
                listener.Close();
                invoker.Dispose();
                throw;
            }

            acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "HttpListener accept" };
            acceptThread.Start();
        }

        public void Dispose()
        {
            if (stopping)
            {
                return;
            }
            stopping = true;

            // Running requests (for instance the one that asked for the shutdown) get a few seconds
            // to answer first: Mono's Stop and Close answer them with an empty 200.
            SpinWait.SpinUntil(() => Volatile.Read(ref activeRequests) == 0, TimeSpan.FromSeconds(5));
            listener.Close();
            acceptThread.Join(TimeSpan.FromSeconds(5));
            invoker.Dispose();
        }

        private void AcceptLoop()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception e)
                {
                    if (stopping || !listener.IsListening)
                    {
                        return;
                    }
                    Trace.TraceError("HttpListener.GetContext failed: " + e);
                    continue;
                }

                Interlocked.Increment(ref activeRequests);
                Task.Run(() => HandleAsync(context));
            }
        }

        private async Task HandleAsync(HttpListenerContext context)
        {
            try
            {
                using (HttpRequestMessage request = await BuildRequestAsync(context.Request))
                using (HttpResponseMessage response = await invoker.SendAsync(request, CancellationToken.None))
                {
                    await WriteResponseAsync(response, context.Response);
                }
            }
            catch (Exception e)
            {
                Trace.TraceError("Request " + context.Request.HttpMethod + " " + context.Request.Url + " failed: " + e);
                AnswerServerError(context.Response);
            }
            finally
            {
                Interlocked.Decrement(ref activeRequests);
            }
        }

        private static async Task<HttpRequestMessage> BuildRequestAsync(HttpListenerRequest source)
        {
            byte[] body = new byte[0];
            if (source.HasEntityBody)
            {
                using (var buffer = new MemoryStream())
                {
                    await source.InputStream.CopyToAsync(buffer);
                    body = buffer.ToArray();
                }
            }

            // The content is always set, even when empty, so content headers have a place to go.
            var request = new HttpRequestMessage(new HttpMethod(source.HttpMethod), source.Url)
            {
                Content = new ByteArrayContent(body)
            };
            foreach (string name in source.Headers.AllKeys)
            {
                string value = source.Headers[name];
                if (!request.Headers.TryAddWithoutValidation(name, value))
                {
                    request.Content.Headers.TryAddWithoutValidation(name, value);
                }
            }

            bool isLocal = source.IsLocal;
            request.Properties[HttpPropertyKeys.IsLocalKey] = new Lazy<bool>(() => isLocal);
            return request;
        }

        private static async Task WriteResponseAsync(HttpResponseMessage response, HttpListenerResponse target)
        {
            // The body is read first so that a serialization error can still be answered with 500.
            byte[] body = response.Content == null ? new byte[0] : await response.Content.ReadAsByteArrayAsync();

            target.StatusCode = (int)response.StatusCode;
            if (!string.IsNullOrEmpty(response.ReasonPhrase))
            {
                target.StatusDescription = response.ReasonPhrase;
            }

            IEnumerable<KeyValuePair<string, IEnumerable<string>>> headers = response.Headers;
            if (response.Content != null)
            {
                headers = headers.Concat(response.Content.Headers);
            }
            foreach (KeyValuePair<string, IEnumerable<string>> header in headers)
            {
                if (ListenerHeaders.Contains(header.Key))
                {
                    continue;
                }
                if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    target.ContentType = string.Join(", ", header.Value);
                    continue;
                }
                foreach (string value in header.Value)
                {
                    target.AppendHeader(header.Key, value);
                }
            }

            target.ContentLength64 = body.Length;
            if (body.Length > 0)
            {
                await target.OutputStream.WriteAsync(body, 0, body.Length);
            }
            target.Close();
        }

        private static void AnswerServerError(HttpListenerResponse target)
        {
            try
            {
                target.StatusCode = (int)HttpStatusCode.InternalServerError;
                target.ContentLength64 = 0;
                target.Close();
            }
            catch (Exception)
            {
                // The headers were already sent or the listener is closed: drop the connection.
                try
                {
                    target.Abort();
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
