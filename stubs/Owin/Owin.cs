// Stand-in for Katana's OWIN core (Owin, Microsoft.Owin), which no registry serves here: the app
// builder, middleware base, context, request and response that Startup and the middlewares use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.Owin;

namespace Owin
{
    public interface IAppBuilder
    {
        IAppBuilder Use(object middleware, params object[] args);
    }

    public static class AppBuilderUseExtensions
    {
        public static IAppBuilder Use<T>(this IAppBuilder app, params object[] args) => app.Use(typeof(T), args);
    }
}

namespace Microsoft.Owin
{
    using global::Owin;

    public class AppBuilder : IAppBuilder
    {
        private readonly List<Tuple<Type, object[]>> m_Middlewares = new List<Tuple<Type, object[]>>();

        public IAppBuilder Use(object middleware, params object[] args)
        {
            // Only a Type is accepted; a delegate or a middleware instance fails this cast,
            // whereas Katana's builder takes those as well.
            m_Middlewares.Add(Tuple.Create((Type)middleware, args));
            return this;
        }

        public OwinMiddleware Build()
        {
            OwinMiddleware next = new NotFoundMiddleware();
            for (var i = m_Middlewares.Count - 1; i >= 0; i--)
                next = (OwinMiddleware)Activator.CreateInstance(m_Middlewares[i].Item1, new object[] { next }.Concat(m_Middlewares[i].Item2).ToArray());
            return next;
        }

        private class NotFoundMiddleware : OwinMiddleware
        {
            public NotFoundMiddleware() : base(null) { }

            public override Task Invoke(IOwinContext context)
            {
                context.Response.StatusCode = (int)HttpStatusCode.NotFound;
                return Task.FromResult(0);
            }
        }
    }

    public abstract class OwinMiddleware
    {
        protected OwinMiddleware(OwinMiddleware next)
        {
            Next = next;
        }

        protected OwinMiddleware Next { get; }

        public abstract Task Invoke(IOwinContext context);
    }

    public interface IOwinContext
    {
        OwinRequest Request { get; }
        OwinResponse Response { get; }
    }

    public class OwinContext : IOwinContext
    {
        public OwinRequest Request { get; } = new OwinRequest();
        public OwinResponse Response { get; } = new OwinResponse();
    }

    public class HeaderDictionary : Dictionary<string, string[]>
    {
        public HeaderDictionary() : base(StringComparer.OrdinalIgnoreCase) { }

        public new string this[string key]
        {
            get { return TryGetValue(key, out var values) ? string.Join(",", values) : null; }
            set { base[key] = new[] { value }; }
        }
    }

    public class OwinRequest
    {
        public string Method { get; set; }
        public Uri Uri { get; set; }
        /// <summary>
        /// Taken straight from Uri.AbsolutePath, so it stays escaped and includes any base path.
        /// Katana's Path is unescaped and relative to PathBase.
        /// </summary>
        public PathString Path => new PathString(Uri.AbsolutePath);
        public HeaderDictionary Headers { get; } = new HeaderDictionary();
        public Stream Body { get; set; } = Stream.Null;
        public ClaimsPrincipal User { get; set; }
        public bool IsLocal { get; set; }
    }

    public class OwinResponse
    {
        private readonly List<Tuple<Action<object>, object>> m_SendingHeaders = new List<Tuple<Action<object>, object>>();

        public int StatusCode { get; set; } = (int)HttpStatusCode.OK;
        public string ReasonPhrase { get; set; }
        public HeaderDictionary Headers { get; } = new HeaderDictionary();
        public MemoryStream Body { get; } = new MemoryStream();

        public string ContentType
        {
            get { return Headers["Content-Type"]; }
            set { Headers["Content-Type"] = value; }
        }

        public void OnSendingHeaders(Action<object> callback, object state) => m_SendingHeaders.Add(Tuple.Create(callback, state));

        public void FireSendingHeaders()
        {
            for (var i = m_SendingHeaders.Count - 1; i >= 0; i--)
                m_SendingHeaders[i].Item1(m_SendingHeaders[i].Item2);
            m_SendingHeaders.Clear();
        }

        public void Write(string text)
        {
            var bytes = System.Text.Encoding.UTF8.GetBytes(text);
            Body.Write(bytes, 0, bytes.Length);
        }
    }

    /// <summary>
    /// A class here, so a PathString can be null, where Katana's PathString is a struct.
    /// </summary>
    public class PathString
    {
        public PathString(string value)
        {
            Value = value;
        }

        public string Value { get; }

        public bool Equals(PathString other) => string.Equals(Value, other?.Value, StringComparison.OrdinalIgnoreCase);
    }
}
