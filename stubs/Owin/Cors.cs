// Stand-in for Katana's Microsoft.Owin.Cors, which no registry serves here: the AllowAll policy
// (any origin, method and header, with credentials) that Startup applies.
using System.Net;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.Cors;

namespace Microsoft.Owin.Cors
{
    public class CorsOptions
    {
        public static CorsOptions AllowAll { get; } = new CorsOptions();
    }

    public class CorsMiddleware : OwinMiddleware
    {
        /// <summary>
        /// The options argument is ignored, so every request with an Origin header gets this
        /// allow-all answer; Katana instead takes the policy from the options' policy provider.
        /// </summary>
        public CorsMiddleware(OwinMiddleware next, CorsOptions options) : base(next) { }

        public override Task Invoke(IOwinContext context)
        {
            var origin = context.Request.Headers["Origin"];
            if (origin == null)
                return Next.Invoke(context);

            context.Response.Headers["Access-Control-Allow-Origin"] = origin;
            context.Response.Headers["Access-Control-Allow-Credentials"] = "true";
            var requestMethod = context.Request.Headers["Access-Control-Request-Method"];
            if (context.Request.Method != "OPTIONS" || requestMethod == null)
                return Next.Invoke(context);

            context.Response.StatusCode = (int)HttpStatusCode.OK;
            context.Response.Headers["Access-Control-Allow-Methods"] = requestMethod;
            var requestHeaders = context.Request.Headers["Access-Control-Request-Headers"];
            if (requestHeaders != null)
                context.Response.Headers["Access-Control-Allow-Headers"] = requestHeaders;
            return Task.FromResult(0);
        }
    }
}

namespace Owin
{
    public static class CorsExtensions
    {
        public static IAppBuilder UseCors(this IAppBuilder app, CorsOptions options) => app.Use(typeof(CorsMiddleware), options);
    }
}
