// Stand-in for Katana's Microsoft.Owin.Security and Microsoft.Owin.Security.OAuth, which no registry
// serves here: the token endpoint (password grant) and bearer authentication that Startup sets up.
// Access tokens are the ticket's claims and expiry, signed with HMAC-SHA256 under a per-process key.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.OAuth;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Owin.Security
{
    public class AuthenticationProperties
    {
        public AuthenticationProperties(IDictionary<string, string> dictionary = null)
        {
            Dictionary = dictionary ?? new Dictionary<string, string>();
        }

        public IDictionary<string, string> Dictionary { get; }
        /// <summary>
        /// IssuedUtc and ExpiresUtc are plain properties here, kept apart from Dictionary. Katana
        /// stores them in the dictionary under the .issued and .expires keys.
        /// </summary>
        public DateTimeOffset? IssuedUtc { get; set; }
        public DateTimeOffset? ExpiresUtc { get; set; }
    }

    public class AuthenticationTicket
    {
        public AuthenticationTicket(ClaimsIdentity identity, AuthenticationProperties properties)
        {
            Identity = identity;
            Properties = properties ?? new AuthenticationProperties();
        }

        public ClaimsIdentity Identity { get; }
        public AuthenticationProperties Properties { get; }
    }
}

namespace Microsoft.Owin.Security.OAuth
{
    /// <summary>
    /// There is no AllowInsecureHttp switch, and the middleware never checks the scheme, so token
    /// requests over plain http are served. Katana rejects them unless AllowInsecureHttp is set.
    /// </summary>
    public class OAuthAuthorizationServerOptions
    {
        public PathString TokenEndpointPath { get; set; }
        public TimeSpan AccessTokenExpireTimeSpan { get; set; } = TimeSpan.FromMinutes(20);
        public OAuthAuthorizationServerProvider Provider { get; set; } = new OAuthAuthorizationServerProvider();
        public string AuthenticationType { get; set; } = "Bearer";
    }

    /// <summary>
    /// Has no members, so the bearer middleware cannot be given the provider, token format or realm
    /// that Katana's options allow.
    /// </summary>
    public class OAuthBearerAuthenticationOptions
    {
    }

    public class OAuthAuthorizationServerProvider
    {
        public virtual Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context) => Task.FromResult(0);
        public virtual Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context) => Task.FromResult(0);
        public virtual Task TokenEndpoint(OAuthTokenEndpointContext context) => Task.FromResult(0);
    }

    public abstract class BaseValidatingContext
    {
        protected BaseValidatingContext(IOwinContext context, OAuthAuthorizationServerOptions options)
        {
            OwinContext = context;
            Options = options;
        }

        public IOwinContext OwinContext { get; }
        public OwinRequest Request => OwinContext.Request;
        public OwinResponse Response => OwinContext.Response;
        public OAuthAuthorizationServerOptions Options { get; }
        public bool IsValidated { get; private set; }
        public string Error { get; private set; }
        public string ErrorDescription { get; private set; }

        public bool Validated()
        {
            IsValidated = true;
            Error = null;
            return true;
        }

        public void SetError(string error, string errorDescription = null)
        {
            IsValidated = false;
            Error = error;
            ErrorDescription = errorDescription;
        }
    }

    public class OAuthValidateClientAuthenticationContext : BaseValidatingContext
    {
        public OAuthValidateClientAuthenticationContext(IOwinContext context, OAuthAuthorizationServerOptions options, NameValueCollection parameters)
            : base(context, options)
        {
            Parameters = parameters;
        }

        public NameValueCollection Parameters { get; }
    }

    public class OAuthGrantResourceOwnerCredentialsContext : BaseValidatingContext
    {
        public OAuthGrantResourceOwnerCredentialsContext(IOwinContext context, OAuthAuthorizationServerOptions options, string userName, string password)
            : base(context, options)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; }
        public string Password { get; }
        public AuthenticationTicket Ticket { get; private set; }

        public bool Validated(AuthenticationTicket ticket)
        {
            Ticket = ticket;
            return Validated();
        }
    }

    public class OAuthTokenEndpointContext
    {
        public OAuthTokenEndpointContext(IOwinContext context, AuthenticationTicket ticket)
        {
            OwinContext = context;
            Identity = ticket.Identity;
            Properties = ticket.Properties;
        }

        public IOwinContext OwinContext { get; }
        public ClaimsIdentity Identity { get; }
        public AuthenticationProperties Properties { get; }
        public IDictionary<string, object> AdditionalResponseParameters { get; } = new Dictionary<string, object>();
    }

    public static class AccessTokenFormat
    {
        private static readonly byte[] m_Key = NewKey();

        private static byte[] NewKey()
        {
            var key = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(key);
            return key;
        }

        private static string Sign(string payload)
        {
            using (var hmac = new HMACSHA256(m_Key))
                return Base64Url(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload)));
        }

        private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        /// <summary>
        /// The ticket is only signed, not encrypted: the identity's authentication type, each
        /// claim's type and value, and the expiry sit in readable Base64Url JSON. The issue time
        /// and the properties dictionary are dropped. The key is made anew in each process, so a
        /// token from an earlier run fails the signature check. Katana's default format protects
        /// the whole serialized ticket.
        /// </summary>
        public static string Protect(AuthenticationTicket ticket)
        {
            var data = new JObject
            {
                ["type"] = ticket.Identity.AuthenticationType,
                ["claims"] = new JArray(ticket.Identity.Claims.Select(c => new JArray(c.Type, c.Value))),
                ["expires"] = ticket.Properties.ExpiresUtc?.ToUnixTimeSeconds(),
            };
            var payload = Base64Url(Encoding.UTF8.GetBytes(data.ToString(Formatting.None)));
            return payload + "." + Sign(payload);
        }

        public static ClaimsIdentity Unprotect(string token)
        {
            var parts = (token ?? string.Empty).Split('.');
            if (parts.Length != 2 || Sign(parts[0]) != parts[1])
                return null;
            var payload = parts[0].Replace('-', '+').Replace('_', '/');
            var data = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '='))));
            if ((long?)data["expires"] < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                return null;
            return new ClaimsIdentity(data["claims"].Select(c => new Claim((string)c[0], (string)c[1])), (string)data["type"]);
        }
    }

    public class OAuthAuthorizationServerMiddleware : OwinMiddleware
    {
        private readonly OAuthAuthorizationServerOptions m_Options;

        public OAuthAuthorizationServerMiddleware(OwinMiddleware next, OAuthAuthorizationServerOptions options) : base(next)
        {
            m_Options = options;
        }

        public override async Task Invoke(IOwinContext context)
        {
            if (!context.Request.Path.Equals(m_Options.TokenEndpointPath) || context.Request.Method != "POST")
            {
                await Next.Invoke(context);
                return;
            }

            NameValueCollection form;
            using (var reader = new StreamReader(context.Request.Body))
                form = HttpUtility.ParseQueryString(await reader.ReadToEndAsync());

            var clientContext = new OAuthValidateClientAuthenticationContext(context, m_Options, form);
            await m_Options.Provider.ValidateClientAuthentication(clientContext);
            if (!clientContext.IsValidated)
            {
                WriteError(context, clientContext.Error ?? "invalid_client", clientContext.ErrorDescription);
                return;
            }

            // Only the password grant is handled here. Katana's server also routes
            // client_credentials, refresh_token and authorization_code requests to their provider
            // methods.
            if (form["grant_type"] != "password")
            {
                WriteError(context, "unsupported_grant_type", null);
                return;
            }

            var grantContext = new OAuthGrantResourceOwnerCredentialsContext(context, m_Options, form["username"], form["password"]);
            await m_Options.Provider.GrantResourceOwnerCredentials(grantContext);
            if (!grantContext.IsValidated || grantContext.Ticket == null)
            {
                WriteError(context, grantContext.Error ?? "invalid_grant", grantContext.ErrorDescription);
                return;
            }

            var ticket = grantContext.Ticket;
            ticket.Properties.IssuedUtc = DateTimeOffset.UtcNow;
            ticket.Properties.ExpiresUtc = ticket.Properties.IssuedUtc + m_Options.AccessTokenExpireTimeSpan;
            var tokenContext = new OAuthTokenEndpointContext(context, ticket);
            await m_Options.Provider.TokenEndpoint(tokenContext);

            var result = new JObject
            {
                ["access_token"] = AccessTokenFormat.Protect(ticket),
                ["token_type"] = "bearer",
                ["expires_in"] = (long)m_Options.AccessTokenExpireTimeSpan.TotalSeconds,
            };
            foreach (var parameter in tokenContext.AdditionalResponseParameters)
                result[parameter.Key] = JToken.FromObject(parameter.Value);
            WriteJson(context, HttpStatusCode.OK, result);
        }

        private static void WriteError(IOwinContext context, string error, string errorDescription)
        {
            var result = new JObject { ["error"] = error };
            if (errorDescription != null)
                result["error_description"] = errorDescription;
            WriteJson(context, HttpStatusCode.BadRequest, result);
        }

        private static void WriteJson(IOwinContext context, HttpStatusCode code, JObject body)
        {
            context.Response.StatusCode = (int)code;
            context.Response.ContentType = "application/json;charset=UTF-8";
            context.Response.Headers["Cache-Control"] = "no-cache";
            context.Response.Write(body.ToString(Formatting.None));
        }
    }

    public class OAuthBearerAuthenticationMiddleware : OwinMiddleware
    {
        public OAuthBearerAuthenticationMiddleware(OwinMiddleware next, OAuthBearerAuthenticationOptions options) : base(next) { }

        public override Task Invoke(IOwinContext context)
        {
            var authorization = context.Request.Headers["Authorization"];
            if (authorization != null && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                var identity = AccessTokenFormat.Unprotect(authorization.Substring(7).Trim());
                if (identity != null)
                    context.Request.User = new ClaimsPrincipal(identity);
            }
            return Next.Invoke(context);
        }
    }
}

namespace Owin
{
    public static class OAuthAppBuilderExtensions
    {
        public static IAppBuilder UseOAuthAuthorizationServer(this IAppBuilder app, OAuthAuthorizationServerOptions options)
            => app.Use(typeof(OAuthAuthorizationServerMiddleware), options);

        public static IAppBuilder UseOAuthBearerAuthentication(this IAppBuilder app, OAuthBearerAuthenticationOptions options)
            => app.Use(typeof(OAuthBearerAuthenticationMiddleware), options);
    }
}
