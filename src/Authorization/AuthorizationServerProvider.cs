/*
 * Implements the OWIN OAuth password flow. ValidateClientAuthentication checks the key, username
 * and password fields; GrantResourceOwnerCredentials looks up the user and builds a ticket;
 * TokenEndpoint copies ticket properties into the token response. The server calls these overrides
 * in that order, so properties set at grant time are the ones the token response reads. Every
 * rejection except the database error adds the NotAuthorized header with invalid_grant, which
 * InvalidAuthenticationMiddleware turns from a 400 into a 401.
 */
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.OAuth;
using SLib.Logger;
using System;
using System.Reflection;
using System.Security.Claims;
using System.Threading.Tasks;

namespace JalneNia.DataInterfaceServer.Authorization
{
    public class AuthorizationServerProvider : OAuthAuthorizationServerProvider
    {
        private static readonly ILogWrapper m_Log = LogWrapperManager.GetLogWrapper(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Header name that flags a rejection between this provider and
        /// InvalidAuthenticationMiddleware, which strips it from 400 responses.
        /// </summary>
        public const string NOT_AUTHORIZED = "NotAuthorized";
        /// <summary>
        /// Shared one-element array, used both as the header value and, through index 0, as the
        /// error code for bad credentials.
        /// </summary>
        private static readonly string[] m_InvalidGrant = new string[] { "invalid_grant" };

        /// <summary>
        /// Each failed check sets the error and returns before Validated, so only the first problem
        /// is reported; for example, a valid key with an empty username reports only UserName is
        /// missing.
        /// </summary>
        public override async Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context)
        {
            await Task.Run(() => {
                try
                {

                    // The API key is read from the token request parameters under the name key,
                    // not from client id or secret.
                    string clientAPIKey = context.Parameters.Get("key");

                    if (string.IsNullOrEmpty(clientAPIKey))
                    {
                        context.SetError("validation", "API Key is missing");
                        context.Response.Headers.Add(NOT_AUTHORIZED, m_InvalidGrant);
                        return;
                    }

                    // A key that ApiTools.ValidateAPIKey rejects stops the request here, before
                    // the username or password is read.
                    if (!ApiTools.ValidateAPIKey(clientAPIKey))
                    {
                        context.SetError("validation", "Invalid API Key");
                        context.Response.Headers.Add(NOT_AUTHORIZED, m_InvalidGrant);
                        return;
                    }

                    string userName = context.Parameters.Get("username");
                    if (string.IsNullOrEmpty(userName))
                    {
                        context.SetError("validation", "UserName is missing");
                        context.Response.Headers.Add(NOT_AUTHORIZED, m_InvalidGrant);
                        return;
                    }

                    string password = context.Parameters.Get("password");
                    if (string.IsNullOrEmpty(password))
                    {
                        context.SetError("validation", "Password must not be empty");
                        context.Response.Headers.Add(NOT_AUTHORIZED, m_InvalidGrant);
                        return;
                    }

                    // Reached only when all four checks pass; without this call the grant step
                    // does not run.
                    context.Validated();
                }
                catch (Exception ex)
                {
                    // Any exception becomes a validation error carrying the exception message plus
                    // the same marker header, so it also surfaces as a 401.
                    context.SetError("validation", "Could not validate client authentication: " + ex.Message);
                    context.Response.Headers.Add(NOT_AUTHORIZED, m_InvalidGrant);
                }
            });
        }

        public override async Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context)
        {
            // The CORS header is added first, so failed credential responses carry it too.
            context.OwinContext.Response.Headers.Add("Access-Control-Allow-Origin", new string[] { "*" });

            IdentityUser user;

            try
            {
                // The using block disposes the wrapper after the lookup, which only clears its
                // repository reference.
                using (AuthRepository repo = new AuthRepository(DataProvider.RepositoryFactory.GetAuthRepository()))
                {
                    user = await repo.FindUser(context.UserName, context.Password);

                    // A null user means no match; the error code is invalid_grant, and the marker
                    // header makes the middleware answer 401.
                    if (user == null)
                    {
                        context.SetError(m_InvalidGrant[0], "The UserName or Password is incorrect.");
                        context.Response.Headers.Add(NOT_AUTHORIZED, m_InvalidGrant);
                        m_Log.DebugFormat("{0}:: The UserName or Password is incorrect.", m_InvalidGrant[0]);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures here, including creating the repository, give database_error without
                // the marker header, so the response stays a 400 and only the message is logged.
                context.SetError("database_error", "Database Exception");
                m_Log.DebugFormat("database_error:: Database Exception: {0}", ex.Message);
                return;
            }

            // Claims use the standard sid and groupsid URIs; a null RefBranch becomes an empty
            // string through Nullable ToString.
            ClaimsIdentity identity = new ClaimsIdentity(context.Options.AuthenticationType);
            identity.AddClaim(new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/sid", user.Id.ToString()));
            identity.AddClaim(new Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/groupsid", user.RefBranch.ToString()));

            // These properties travel with the ticket to TokenEndpoint; for example, Id 42 with no
            // skill step gives Id "42" and SkillStep "", since a null value interpolates to empty.
            var prop = new System.Collections.Generic.Dictionary<string, string> {
                { "Id", $"{user.Id}" },
                { "SkillStep", $"{user.RefTechnicianSkillStep}" }};

            // Logs the User-Agent header, or an empty string when the request has none.
            m_Log.DebugFormat("OK. (UserAgent: {0})", context.Request.Headers.ContainsKey("User-Agent") ? context.Request.Headers["User-Agent"] : string.Empty);

            context.Validated(new AuthenticationTicket(identity, new AuthenticationProperties(prop)));
        }

        /// <summary>
        /// Copies known ticket properties into the JSON token response under shorter names, each
        /// only when present; of these keys the grant above sets only Id, sent as user, and
        /// SkillStep, sent as skillStep.
        /// </summary>
        public override Task TokenEndpoint(OAuthTokenEndpointContext context)
        {
            if (context.Properties.Dictionary != null)
            {
                if (context.Properties.Dictionary.ContainsKey("Id")) context.AdditionalResponseParameters.Add("user", context.Properties.Dictionary["Id"]);
                if (context.Properties.Dictionary.ContainsKey("Depot")) context.AdditionalResponseParameters.Add("depot", context.Properties.Dictionary["Depot"]);
                if (context.Properties.Dictionary.ContainsKey("CommsDeviceId")) context.AdditionalResponseParameters.Add("device", context.Properties.Dictionary["CommsDeviceId"]);
                if (context.Properties.Dictionary.ContainsKey("VehicleId")) context.AdditionalResponseParameters.Add("vehicle", context.Properties.Dictionary["VehicleId"]);
                if (context.Properties.Dictionary.ContainsKey("UserCode")) context.AdditionalResponseParameters.Add("user_code", context.Properties.Dictionary["UserCode"]);
                if (context.Properties.Dictionary.ContainsKey("SkillStep")) context.AdditionalResponseParameters.Add("skillStep", context.Properties.Dictionary["SkillStep"]);
            }
            return base.TokenEndpoint(context);
        }
    }
}
