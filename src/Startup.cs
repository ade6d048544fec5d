/*
 * Builds the OWIN pipeline in order: a custom authentication middleware, an OAuth token server at
 * /Authenticate with bearer token checking, permissive CORS, then Web API on its own
 * HttpConfiguration. The token lifetime comes from Settings, falling back to two hours.
 */
using System;
using System.Web.Http;

using Owin;
using Microsoft.Owin;
using Microsoft.Owin.Cors;
using Microsoft.Owin.Security.OAuth;
using SLib.Logger;
using JalneNia.DataInterfaceServer.Authorization;

using MethodBase = System.Reflection.MethodBase;

namespace JalneNia.DataInterfaceServer
{
    public class Startup
    {
		#region Variables
        private static readonly ILogWrapper m_Log = LogWrapperManager.GetLogWrapper(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion
        public void Configuration(IAppBuilder app)
        {
            // Registered first, so it sits ahead of OAuth and Web API in the pipeline.
            app.Use<InvalidAuthenticationMiddleware>();
            HttpConfiguration httpConfig = new HttpConfiguration();
            ConfigureOAuth(app);
            WebApiConfig.Register(httpConfig);
            app.UseCors(CorsOptions.AllowAll);
            app.UseWebApi(httpConfig);
        }

        public void ConfigureOAuth(IAppBuilder app)
        {
            // Any failure while reading settings leaves the lifetime at 7200 seconds, two hours.
            int expireSeconds;
            try
            {
                var settings = Settings.Instance;
                expireSeconds = settings?.AccessTokenExpireSeconds ?? 7200;
                m_Log.DebugFormat("AccessTokenExpireSeconds = {0}", expireSeconds);
            }
            catch
            {
                expireSeconds = 7200;
            }
            var OAuthServerOptions = new OAuthAuthorizationServerOptions()
            {
                TokenEndpointPath = new PathString("/Authenticate"),
                AccessTokenExpireTimeSpan = TimeSpan.FromSeconds(expireSeconds),
                Provider = new AuthorizationServerProvider()
            };

            // Token Generation
            app.UseOAuthAuthorizationServer(OAuthServerOptions);
            // Lets later middleware accept the bearer tokens that the server configured above
            // issues.
            app.UseOAuthBearerAuthentication(new OAuthBearerAuthenticationOptions());
        }
    }
}
