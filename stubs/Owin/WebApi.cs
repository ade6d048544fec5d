// Stand-in for Microsoft.AspNet.WebApi.Owin, which no registry serves here: UseWebApi hands each
// OWIN request to Web API's HttpServer through an HttpMessageInvoker and copies the answer back.
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using Microsoft.Owin;

namespace Owin
{
    public static class WebApiAppBuilderExtensions
    {
        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration configuration)
            => app.Use(typeof(WebApiMiddleware), new HttpMessageInvoker(new HttpServer(configuration)));
    }

    public class WebApiMiddleware : OwinMiddleware
    {
        private readonly HttpMessageInvoker m_Invoker;

        public WebApiMiddleware(OwinMiddleware next, HttpMessageInvoker invoker) : base(next)
        {
            m_Invoker = invoker;
        }

        public override async Task Invoke(IOwinContext context)
        {
            var request = new HttpRequestMessage(new HttpMethod(context.Request.Method), context.Request.Uri)
            {
                Content = new StreamContent(context.Request.Body),
            };
            request.Properties["MS_IsLocal"] = new System.Lazy<bool>(() => context.Request.IsLocal);
            foreach (var header in context.Request.Headers)
            {
                if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
                    request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            // The user reaches Web API only through Thread.CurrentPrincipal, and no OWIN context
            // is stored on the request, so GetOwinContext finds nothing. Katana's adapter attaches
            // both to the request.
            if (context.Request.User != null)
                Thread.CurrentPrincipal = context.Request.User;

            using (var response = await m_Invoker.SendAsync(request, CancellationToken.None))
            {
                context.Response.StatusCode = (int)response.StatusCode;
                context.Response.ReasonPhrase = response.ReasonPhrase;
                var headers = response.Content == null ? response.Headers : response.Headers.Concat(response.Content.Headers);
                foreach (var header in headers)
                    context.Response.Headers[header.Key] = string.Join(",", header.Value);
                if (response.Content != null)
                    await response.Content.CopyToAsync(context.Response.Body);
            }
        }
    }
}
