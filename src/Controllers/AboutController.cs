/*
 * Answers GET requests with the executing assembly's full display name, so a caller can see which
 * build is deployed, and logs each call at debug level.
 */
using SLib.Logger;
using System.Reflection;
using System.Web.Http;
using JalneNia.DataInterfaceServer.Filters;


namespace JalneNia.DataInterfaceServer.Controllers
{
    [CompressContent]
    public class AboutController : BaseController
    {
        #region Members
        private static readonly ILogWrapper m_Log = LogWrapperManager.GetLogWrapper(MethodInfo.GetCurrentMethod().DeclaringType);
        #endregion

        #region Interface
        [HttpGet]
        public string Get()
        {
            m_Log.Debug("Garrilin receive about ...");
            // The full name includes the assembly name, version, culture and public key token.
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().FullName;
        }
        #endregion



    }
}
