/*
 * Message handler that, when request content declares a gzip Content-Encoding, swaps in the body
 * unpacked by ApiTools.UnzipStream before passing the request on down the chain.
 */
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace JalneNia.DataInterfaceServer.Filters
{
    public class CompressedRequestHandler : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.Content != null && request.Content.Headers.ContentEncoding.Contains("gzip"))
            {
                var data = ApiTools.UnzipStream(await request.Content.ReadAsByteArrayAsync());
                var content = new ByteArrayContent(data);
                // Content-Encoding and Content-Length are dropped because they describe the
                // compressed body. Other content headers, such as Content-Type, are copied across.
                foreach (var header in request.Content.Headers.Where(h => h.Key != "Content-Encoding" && h.Key != "Content-Length"))
                    content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                request.Content = content;
            }
            return await base.SendAsync(request, cancellationToken);
        }
    }
}
