/*
 * Receives reservation, cancellation or error payloads posted by Garrilin and hands valid ones to
 * the data provider. It first classifies the model and takes the reservation number as ref1. It
 * then builds a text payload for logs and emails, falling back to ApiTools.PrintProperties when
 * JSON serialization fails. A null body, an error model or an API key that differs from the
 * configured one each send an error email and return an error response. Otherwise the data is
 * written and the provider's result is returned with 200. Exceptions become a 400 with code 1002.
 */
using Newtonsoft.Json;
using SLib.Logger;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Web.Http;
using JalneNia.DataInterfaceServer.Filters;
using JalneNia.DataInterfaceServer.Models;

namespace JalneNia.DataInterfaceServer.Controllers
{
    [CompressContent]
    public class GarrilinReceiveReservationController : BaseController
    {
        #region Members
        private static readonly ILogWrapper m_Log = LogWrapperManager.GetLogWrapper(MethodInfo.GetCurrentMethod().DeclaringType);
        #endregion

        #region Interface
        [HttpPost]
        public HttpResponseMessage Post([FromBody]IGarrilinReceiveDataModel garrilinReceiveData)
        {
            // Both values stay "unknown" unless the payload type is recognised; ref1 is the
            // reference used in logs and emails.
            string modelType = "unknown";
            string ref1 = "unknown";
            if (garrilinReceiveData is GarrilinReceiveReservationModel_V1_0)
            {
                modelType = "trip";
                // A missing Trip throws and is swallowed, leaving ref1 as "unknown"; a null
                // ReservationNumber sets ref1 to null.
                try
                {
                    var reservation = (GarrilinReceiveReservationModel_V1_0)garrilinReceiveData;
                    ref1 = reservation.Trip.ReservationNumber;
                }
                catch
                {
                }
            }
            else if (garrilinReceiveData is GarrilinReceiveCancellationModel_V1_0)
            {
                modelType = "cancellation";
                try
                {
                    var cancellation = (GarrilinReceiveCancellationModel_V1_0)garrilinReceiveData;
                    ref1 = cancellation.CancelledTrip.ReservationNumber;
                }
                catch
                {
                }
            }
            else if (garrilinReceiveData is GarrilinReceiveErrorModel)
            {
                modelType = "error";
            }
            bool badSerialize = false;
            var sendPayload = string.Empty;
            try
            {
                // A null body is recorded as the text "null" rather than serialized.
                sendPayload = garrilinReceiveData == null ? "null" : JsonConvert.SerializeObject(garrilinReceiveData, Newtonsoft.Json.Formatting.Indented);
            }
            catch (Exception exSerialize)
            {
                try
                {
                    // For an unknown model type no case matches, so the payload stays empty and
                    // badSerialize stays false.
                    switch (modelType)
                    {
                        case "trip":
                            sendPayload = ApiTools.PrintProperties((GarrilinReceiveReservationModel_V1_0)garrilinReceiveData);
                            break;
                        case "cancellation":
                            sendPayload = ApiTools.PrintProperties((GarrilinReceiveCancellationModel_V1_0)garrilinReceiveData);
                            break;
                        case "error":
                            sendPayload = ApiTools.PrintProperties((GarrilinReceiveErrorModel)garrilinReceiveData);
                            break;
                    }
                }
                catch (Exception)
                {
                    // The payload is replaced by this message, and flagged for the serialization
                    // email, only when the fallback itself fails.
                    sendPayload = $"Unable to serialize IGarrilinReceiveDataModel json for {modelType} [{ref1}]: {exSerialize.Message}";
                    badSerialize = true;
                }
            }
            try
            {
                m_Log.DebugFormat("Garrilin Receive Data - {0}...", modelType);
                if (garrilinReceiveData == null)
                {
                    m_Log.Debug("Invalid IGarrilinReceiveDataModel");
                    DataProvider.SendErrorEmail(ref1, sendPayload, "Invalid IGarrilinReceiveDataModel", test: false);
                    return ApiTools.BuildResponse(HttpStatusCode.BadRequest, 1001, "Invalid payload");
                }
                if (garrilinReceiveData.ModelType == ReceiveReservationModelType.Error)
                {
                    m_Log.Debug("Invalid IGarrilinReceiveDataModel");
                    var garrilinError = garrilinReceiveData as GarrilinReceiveErrorModel;
                    DataProvider.SendErrorEmail(ref1, sendPayload, "Invalid IGarrilinReceiveDataModel", test: false);
                    // The error model supplies its own HTTP status, response code and message.
                    return ApiTools.BuildResponse(garrilinError.httpResponseCode, garrilinError.ResponseCode, garrilinError.Message);
                }

                var settings = Settings.Instance;

                // A plain string comparison, so case and surrounding spaces count.
                if (garrilinReceiveData.ApiKey != settings.GarrilinAPIKey)
                {
                    var msgInvalidKey = $"Api key [{garrilinReceiveData.ApiKey}]: invalid - does not match the configured key - return unauthorised";
                    m_Log.Debug(msgInvalidKey);
                    DataProvider.SendErrorEmail(ref1, sendPayload, msgInvalidKey, test: false);
                    return ApiTools.BuildResponse(HttpStatusCode.Unauthorized, 1, "Api key [{0}]: invalid", garrilinReceiveData.ApiKey);
                }
                // The full payload is logged only when debug logging is on and both
                // LogSaveRequests and LogDetailed are set.
                if (m_Log.IsDebugEnabled && settings.LogSaveRequests && settings.LogDetailed)
                {
                    m_Log.DebugFormat("{0}", sendPayload);
                }
                return ApiTools.BuildResponse(HttpStatusCode.OK, DataProvider.WriteGarrilinReceiveData(garrilinReceiveData));
            }
            catch (Exception ex)
            {
                // Example: a null ref1 prints "No Reservation Number", and placeholder {0} puts a
                // newline before the payload.
                m_Log.ErrorFormat("==== Error processing this message from Garrilin: {1}:{2}{0}Payload:{3}", Environment.NewLine, ref1 ?? "No Reservation Number", ApiTools.GetFullExceptionMessages(ex), sendPayload);
                DataProvider.SendErrorEmail(ref1, sendPayload, ex, test: false);
                return ApiTools.BuildResponse(HttpStatusCode.BadRequest, 1002, "An error occurred: [{0}]", ApiTools.GetFullExceptionMessages(ex));
            }
            finally
            {
                // Runs after every return above, including the early error returns, so a failed
                // serialization is always reported by email.
                if (badSerialize)
                {
                    DataProvider.SendSerializeErrorEmail(ref1, sendPayload, "Unable to serialize json", test: false);
                }
                m_Log.DebugFormat("... Garrilin Receive Data - {0}...", modelType);
            }
        }
        #endregion

    }
}
