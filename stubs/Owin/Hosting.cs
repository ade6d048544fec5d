// Stand-in for Katana's Microsoft.Owin.Hosting and Host.HttpListener, which no registry serves here:
// WebApp.Start runs a startup class's Configuration and serves its pipeline on System.Net.HttpListener,
// each request on its own task.
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using SLib.Logger;

namespace Microsoft.Owin.Hosting
{
    public class StartOptions
    {
        public List<string> Urls { get; } = new List<string>();
    }

    public static class WebApp
    {
        public static IDisposable Start<TStartup>(StartOptions options) where TStartup : new()
        {
            var app = new AppBuilder();
            typeof(TStartup).GetMethod("Configuration").Invoke(new TStartup(), new object[] { app });
            return new HttpListenerHost(app.Build(), options.Urls);
        }
    }

    public class HttpListenerHost : IDisposable
    {
        private static readonly ILogWrapper m_Log = LogWrapperManager.GetLogWrapper(typeof(HttpListenerHost));
        private readonly HttpListener m_Listener = new HttpListener();
        private readonly OwinMiddleware m_Pipeline;

        public HttpListenerHost(OwinMiddleware pipeline, IEnumerable<string> urls)
        {
            m_Pipeline = pipeline;
            foreach (var url in urls)
                m_Listener.Prefixes.Add(url);
            m_Listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
            m_Log.InfoFormat("Listening on {0}", string.Join(" ", urls));
        }

        private void Listen()
        {
            while (m_Listener.IsListening)
            {
                HttpListenerContext listenerContext;
                try
                {
                    listenerContext = m_Listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                Task.Run(() => Handle(listenerContext));
            }
        }

        private async Task Handle(HttpListenerContext listenerContext)
        {
            var context = new OwinContext();
            var listenerResponse = listenerContext.Response;
            try
            {
                context.Request.Method = listenerContext.Request.HttpMethod;
                context.Request.Uri = listenerContext.Request.Url;
                context.Request.Body = listenerContext.Request.InputStream;
                context.Request.IsLocal = listenerContext.Request.IsLocal;
                foreach (string name in listenerContext.Request.Headers)
                    context.Request.Headers[name] = listenerContext.Request.Headers[name];

                await m_Pipeline.Invoke(context);
                // Sending-headers callbacks run only here, after the whole pipeline has finished.
                // Katana runs them when the response starts, at the first body write or at the
                // end.
                context.Response.FireSendingHeaders();

                listenerResponse.StatusCode = context.Response.StatusCode;
                if (context.Response.ReasonPhrase != null)
                    listenerResponse.StatusDescription = context.Response.ReasonPhrase;
                foreach (var header in context.Response.Headers)
                {
                    if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                        listenerResponse.ContentType = string.Join(",", header.Value);
                    else if (!header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                        listenerResponse.AddHeader(header.Key, string.Join(",", header.Value));
                }
                // The whole body is buffered and sent with a length computed here, so any
                // Content-Length the pipeline set is dropped. Katana's listener host streams
                // writes to the client as they happen.
                var body = context.Response.Body.ToArray();
                listenerResponse.ContentLength64 = body.Length;
                listenerResponse.OutputStream.Write(body, 0, body.Length);
            }
            catch (Exception ex)
            {
                m_Log.Error("Request failed: " + listenerContext.Request.Url, ex);
                try
                {
                    listenerResponse.StatusCode = (int)HttpStatusCode.InternalServerError;
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                listenerResponse.Close();
            }
        }

        public void Dispose()
        {
            m_Listener.Close();
        }
    }
}
