/*
 * Exposes a POST with no body that runs the data provider's test write and returns its result with
 * 200, logging start and end at debug level.
 */
using Newtonsoft.Json;
using SLib.Logger;
using System;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Web.Http;
using JalneNia.DataInterfaceServer.Filters;
using JalneNia.DataInterfaceServer.Models;

namespace JalneNia.DataInterfaceServer.Controllers
{
    [CompressContent]
    public class GarrilinReceiveReservationTestController : BaseController
    {
        #region Members
        private static readonly ILogWrapper m_Log = LogWrapperManager.GetLogWrapper(MethodInfo.GetCurrentMethod().DeclaringType);
        #endregion

        #region Interface

        [HttpPost]
        public HttpResponseMessage Post()
        {
            try
            {
                m_Log.Debug("Garrilin Receive Reservation Test ...");
                var settings = Settings.Instance;

                // Any failure, including one while creating the data provider, lands in the catch.
                return Request.CreateResponse(HttpStatusCode.OK, DataProvider.WriteGarrilinReceiveDataTest());
            }
            catch (Exception ex)
            {
                // Passing null as the error text makes the exception message the reason phrase of
                // the 500 response.
                return InternalError(null,ex);
            }
            finally
            {
                m_Log.Debug("... Garrilin Receive Reservation");
            }
        }
        #endregion
    }
}
