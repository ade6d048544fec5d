/*
 * Shared base for the API controllers. It exposes the lazily created data provider and reads the
 * user and branch ids from the current thread's claims. It finds the client address and user agent
 * from the hosting context and builds error responses whose reason phrase carries the message. It
 * also parses dates against a fixed set of formats and parses nullable integers from strings.
 */
using SLib.Logger;
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Web;
using System.Web.Http;
using JalneNia.DataInterfaceServer.DataProvider;

namespace JalneNia.DataInterfaceServer.Controllers
{
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Naming", "CA1707:Identifiers should not contain underscores", Justification = "<Pending>")]
    public class BaseController : ApiController
    {
        public const string DATE_TIME_FORMAT_LONG = "ddMMyyyyHHmmssfff"; // e.g. 17072020123230920
        
        public const string DATE_TIME_FORMAT = "ddMMyyyyHHmmss"; // e.g. 17072020123230

        public const string DATE_FORMAT = "ddMMyyyy"; // e.g. 17072020

        public const string DATE_TIME_FORMAT_DEFAULT = "yyyy-MM-ddTHH:mm:ss";

        public const string DATE_TIME_FORMAT_FULL = "yyyy-MM-ddTHH:mm:ss.fff";

        public const string DATE_TIME_FORMAT_JSON = "yyyy-MM-ddTHH:mm:ss.fffZ";

        public const string DATE_FORMAT_JSON = "yyyy-MM-dd";

        #region Members

        private static WebAPIDataProvider m_DataProvider;

        #endregion

        #region Properties

        /// <summary>
        /// Created on first use through RepositoryFactory, which handles locking and waiting for
        /// the database connection; every controller shares this one static instance.
        /// </summary>
        protected static WebAPIDataProvider DataProvider => m_DataProvider ?? (m_DataProvider = RepositoryFactory.GetDataProvider());

        #endregion

        #region Functions

        /// <summary>
        /// Reads the sid claim from Thread.CurrentPrincipal, which must be a ClaimsPrincipal or the
        /// cast throws. A missing, empty or non-numeric value gives null. More than one sid claim
        /// makes SingleOrDefault throw, and that happens outside the try.
        /// </summary>
        protected long? GetUserId()
        {
            var claimsPrincipal = (System.Security.Claims.ClaimsPrincipal)Thread.CurrentPrincipal;
            var userIdString = claimsPrincipal.Claims
                .Where(c => c.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/sid")
                .Select(c => c.Value).SingleOrDefault();
            if (string.IsNullOrEmpty(userIdString))
                return null;
            try
            {
                var id = Convert.ToInt64(userIdString);
                return id;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Works like GetUserId but reads the groupsid claim.
        /// </summary>
        protected long? GetBranchId()
        {
            var claimsPrincipal = (System.Security.Claims.ClaimsPrincipal)Thread.CurrentPrincipal;
            var branchIdString = claimsPrincipal.Claims
                .Where(c => c.Type == "http://schemas.microsoft.com/ws/2008/06/identity/claims/groupsid")
                .Select(c => c.Value).SingleOrDefault();
            if (string.IsNullOrEmpty(branchIdString))
                return null;
            try
            {
                var id = Convert.ToInt64(branchIdString);
                return id;
            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// Under web hosting the request carries its HttpContextWrapper under the MS_HttpContext
        /// key. Otherwise HttpContext.Current is used, and null is returned when there is none.
        /// </summary>
        protected string GetClientIp(HttpRequestMessage request = null)
        {
            request = request ?? Request;

            if (request.Properties.ContainsKey("MS_HttpContext"))
            {
                return ((HttpContextWrapper)request.Properties["MS_HttpContext"])
                    .Request.UserHostAddress;
            }

            return HttpContext.Current?.Request.UserHostAddress;
        }

        protected string GetUserAgent(HttpRequestMessage request = null)
        {
            request = request ?? Request;

            if (request.Properties.ContainsKey("MS_HttpContext"))
            {
                return ((HttpContextWrapper)request.Properties["MS_HttpContext"]).Request.UserAgent;
            }

            return HttpContext.Current == null ? null : HttpContext.Current.Request.UserAgent;
        }

        /// <summary>
        /// Answers with status 400 and a reason phrase about missing permissions.
        /// </summary>
        protected HttpResponseMessage AccessDenied()
        {
            var response = Request.CreateResponse(HttpStatusCode.BadRequest);
            response.ReasonPhrase = "Not enough permissions to do the request";
            return response;
        }

        /// <summary>
        /// Returns 401 with the given phrase, or "Bad request" when none is passed.
        /// </summary>
        protected HttpResponseMessage Unauthorized(string responsePhrase = null)
        {
            var response = Request.CreateResponse(HttpStatusCode.Unauthorized);
            response.ReasonPhrase = responsePhrase ?? "Bad request";
            return response;
        }
        protected HttpResponseMessage InvalidDate(string value)
        {
            var response = Request.CreateResponse(HttpStatusCode.BadRequest);
            response.ReasonPhrase = "Invalid DateTime passed [" + value + "]. Please specify DateTime in format: ddMMyyyyHHmmssfff";
            return response;
        }
        protected HttpResponseMessage InvalidParameterValue(string value)
        {
            var response = Request.CreateResponse(HttpStatusCode.BadRequest);
            response.ReasonPhrase = "Invalid Parameter Value: " + value;
            return response;
        }

        /// <summary>
        /// The reason phrase is the given error text, or the exception message when the error text
        /// is null.
        /// </summary>
        protected HttpResponseMessage InternalError(string error,  Exception ex)
        {
            var response = Request.CreateResponse(HttpStatusCode.InternalServerError);
            response.ReasonPhrase = error ?? ex.Message;
            return response;
        }

        /// <summary>
        /// Accepts any of the given formats under the invariant culture; with no list passed, all
        /// seven format constants are allowed. Example: " 17072020 " is trimmed, matches ddMMyyyy
        /// and gives 17 July 2020 at midnight with local kind. A value matching no format throws
        /// FormatException, and a null value throws before parsing.
        /// </summary>
        public static DateTime ConvertToDateTime(string value, string[] dateFormats = null)
        {
            var result = DateTime.ParseExact(value.Trim(), dateFormats ?? new string[] { BaseController.DATE_FORMAT, BaseController.DATE_FORMAT_JSON, BaseController.DATE_TIME_FORMAT, BaseController.DATE_TIME_FORMAT_LONG, BaseController.DATE_TIME_FORMAT_DEFAULT, BaseController.DATE_TIME_FORMAT_FULL, BaseController.DATE_TIME_FORMAT_JSON }, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
            return result;
        }
        /// <summary>
        /// Null, empty or whitespace gives null. Any other text must be a valid Int64, or Convert
        /// throws FormatException or OverflowException.
        /// </summary>
        protected long? ConvertToInt64N(string value)
        {

            long? result = string.IsNullOrWhiteSpace(value) ? null : (long?)Convert.ToInt64(value);
            return result;
        }



        #endregion
    }
}
