/*
 * Turns the provider's flagged 400 responses into 401s by registering a header callback before the
 * rest of the pipeline runs.
 */
using Microsoft.Owin;
using System;
using System.Net;
using System.Threading.Tasks;

namespace JalneNia.DataInterfaceServer.Authorization
{
    public class InvalidAuthenticationMiddleware : OwinMiddleware
    {
        public InvalidAuthenticationMiddleware(OwinMiddleware next) : base(next) { }

        public override async Task Invoke(IOwinContext context)
        {
            // The callback fires just before headers are sent, after the provider has set its
            // status. It strips the marker so clients do not see it; unflagged 400s pass through
            // unchanged.
            context.Response.OnSendingHeaders(state =>
            {
                var response = (OwinResponse)state;
                if (response.StatusCode == (int)HttpStatusCode.BadRequest &&
                    response.Headers.ContainsKey(AuthorizationServerProvider.NOT_AUTHORIZED))
                {
                    response.Headers.Remove(AuthorizationServerProvider.NOT_AUTHORIZED);
                    response.StatusCode = (int)HttpStatusCode.Unauthorized;
                }
            }, context.Response);

            await Next.Invoke(context);
        }
    }
}
