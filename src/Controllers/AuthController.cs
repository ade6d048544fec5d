/*
 * Passes a client's token request on to the authentication service at AuthURL and relays the
 * outcome. Post rejects a missing body with 401. Otherwise GetToken posts the credentials as a
 * URL-encoded form and deserializes the JSON reply into an AuthToken, which Post returns with 200.
 * HTTP error statuses arrive as a WebException. Post returns their body as a 401, either as an
 * AuthError object or, when the body does not deserialize into one, as the reason phrase. Any
 * other failure is logged and becomes a 500.
 */
using Newtonsoft.Json;
using SLib.Logger;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Web;
using System.Web.Http;
using JalneNia.DataInterfaceServer.Authorization;
using JalneNia.DataInterfaceServer.Filters;


namespace JalneNia.DataInterfaceServer.Controllers
{
    [ForceHttps]
    public class AuthController : BaseController
    {
        public const string ContentTypeForm = "application/x-www-form-urlencoded";

        public const string ContentTypeJSON = "application/json";
        #region Members

        /// <summary>
        /// Built once, when the type is initialized, from the configured service name, so later
        /// changes to the setting do not alter it.
        /// </summary>
        public static readonly string AuthURL = $"https://{Settings.Instance.ServiceName}/Authenticate";
        private static readonly ILogWrapper m_Log = LogWrapperManager.GetLogWrapper(MethodInfo.GetCurrentMethod().DeclaringType);
        #endregion

        #region Interface

        [HttpPost]
        public HttpResponseMessage Post([FromBody]AuthModel authRequest)
        {
            try
            {
                if (authRequest == null)
                    return Unauthorized("Invalid Auth Request");

                m_Log.DebugFormat("Redirecting to: {0}", AuthURL);
                var result = GetToken(authRequest);
                return Request.CreateResponse(HttpStatusCode.OK, result);
            }
            catch (WebException ex)
            {
                // The body is read only when the server sent one with a positive length; an
                // unknown length of -1 falls through to the plain exception message below.
                if (ex.Response != null && ex.Response.ContentLength > 0)
                {
                    using (var stream = ex.Response.GetResponseStream())
                    {
                        if (stream != null)
                        {
                            using (var reader = new StreamReader(stream))
                            {
                                var error = reader.ReadToEnd();
                                try
                                {
                                    var oAuthError = JsonConvert.DeserializeObject(error, typeof(AuthError));
                                    return Request.CreateResponse(HttpStatusCode.Unauthorized, oAuthError);
                                }
                                catch (Exception exSerialize)
                                {
                                    m_Log.Warn(string.Format("Could not deserialize authentication error: {0}", error), exSerialize);
                                    // A reason phrase may not contain line breaks, so carriage
                                    // returns and line feeds in the raw body are replaced with
                                    // spaces first.
                                    return Unauthorized(error.Replace("\r", " ").Replace("\n", " "));
                                }
                            }
                        }
                    }
                }
                return Unauthorized(ex.Message);
            }
            catch (Exception e)
            {
                m_Log.Error("Could not get an authentication token", e);
                return InternalError("Could not get an authentication token", e);
            }
        }

        #endregion



        #region Private

        /// <summary>
        /// Gets the token.
        /// </summary>
        /// <param name="authRequest">The request.</param>
        /// <returns>AuthToken.</returns>
        /// <exception cref="WebException"></exception>
        private static AuthToken GetToken(AuthModel authRequest)
        {
            var httpRequest = (HttpWebRequest)WebRequest.Create(AuthURL);
            httpRequest.Method = "POST";
            httpRequest.ContentType = ContentTypeForm;
            httpRequest.Accept = ContentTypeJSON;
            // Each call opens and closes its own connection rather than reusing a pooled one.
            httpRequest.KeepAlive = false;
            httpRequest.AllowWriteStreamBuffering = true;
            httpRequest.AllowAutoRedirect = true;



            // Example: user name "a b" and password "p&q" become username=a+b and password=p%26q,
            // so separators inside values cannot split the form fields.
            var bytes = Encoding.UTF8.GetBytes($"grant_type={authRequest.GrantType}&username={HttpUtility.UrlEncode(authRequest.UserName)}&password={HttpUtility.UrlEncode(authRequest.Password)}&key={HttpUtility.UrlEncode(authRequest.Key)}");

            // ContentLength has to be set before GetRequestStream is called.
            httpRequest.ContentLength = bytes.Length;
            httpRequest.ServerCertificateValidationCallback += ServerCertificateValidationCallback;
            using (var postStream = httpRequest.GetRequestStream())
            {
                postStream.Write(bytes, 0, bytes.Length);
                postStream.Close();
            }

            // GetResponse throws WebException for error statuses, and Post turns that into a 401;
            // only successful bodies reach Deserialize.
            using (var responseStream = ((HttpWebResponse)httpRequest.GetResponse()).GetResponseStream())
            {
                return Deserialize<AuthToken>(responseStream);
            }
        }

        /// <summary>
        /// Accepts the server certificate only when validation reported no SSL policy errors at
        /// all.
        /// </summary>
        private static bool ServerCertificateValidationCallback(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        private static T Deserialize<T>(Stream s)
        {
            using (var reader = new StreamReader(s))
            using (var jsonReader = new JsonTextReader(reader))
            {
                return new JsonSerializer().Deserialize<T>(jsonReader);
            }
        }
        #endregion


    }
}
