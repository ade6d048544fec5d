/*
 * Handles channel validation. POST forwards the posted API key to the data provider and answers
 * 200, or 400 when the body is missing. GET generates a key through ApiTools, logs it and whether
 * it validates, and then answers 400 with a message that the key is missing.
 */
using SLib.Logger;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Web.Http;

namespace JalneNia.DataInterfaceServer.Controllers
{
    public class ChannelValidationController : BaseController
    {
        #region Interface

        public HttpResponseMessage Get()
        {
            var apiKey = ApiTools.GenerateAPIKey();
            m_Log.DebugFormat("APIKey: {0}", apiKey);
            if (!ApiTools.ValidateAPIKey(apiKey))
                m_Log.Error("The APIKey is not valid.");

            return Request.CreateResponse(HttpStatusCode.BadRequest, new { api_key = "API Key is missing" });
        }

        [HttpPost]
        public HttpResponseMessage Post([FromBody]ApiModel request)
        {
            if (request == null)
                return Request.CreateResponse(HttpStatusCode.BadRequest, new { api_key = "API Key is missing" });

            m_Log.DebugFormat("APIKey: {0}", request.APIKey);
            // Exceptions from the provider are not caught here and propagate to the framework.
            DataProvider.ChannelValidation(request.APIKey);

            return Request.CreateResponse(HttpStatusCode.OK);
        }

        #endregion


        #region Properties

        /// <summary>
        /// Gets the log.
        /// </summary>
        /// <value>The log.</value>
        private static readonly ILogWrapper m_Log = LogWrapperManager.GetLogWrapper(MethodInfo.GetCurrentMethod().DeclaringType);
        #endregion
    }
}
