/*
 * Action filter that replaces a response body with its gzip form once the action has run. It does
 * so only when the response has content and the request's Accept-Encoding holds a value exactly
 * equal to "gzip". If ApiTools.ZipStream returns null or the same array it was given, the original
 * response is left untouched.
 */
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http.Filters;

namespace JalneNia.DataInterfaceServer.Filters
{
    public class CompressContentAttribute : ActionFilterAttribute
    {
        public override void OnActionExecuted(HttpActionExecutedContext actionExecutedContext)
        {
            var response = actionExecutedContext.Response;
            if (response?.Content == null || !actionExecutedContext.Request.Headers.AcceptEncoding.Any(x => x.Value == "gzip"))
                return;

            var data = response.Content.ReadAsByteArrayAsync().Result;
            var zipped = ApiTools.ZipStream(data);
            if (zipped == null || zipped == data)
                return;

            var content = new ByteArrayContent(zipped);
            // Content-Length is left out because it gives the uncompressed size; the new
            // ByteArrayContent works out its own from the zipped bytes.
            foreach (var header in response.Content.Headers.Where(h => h.Key != "Content-Length"))
                content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            content.Headers.ContentEncoding.Add("gzip");
            response.Content = content;
        }
    }
}
