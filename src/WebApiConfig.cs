/*
 * Sets up Web API routes, the request handler and JSON formatting on a given configuration, then
 * forces the API key and version to be computed at start. Register is called from both the
 * Global.asax start handler and the OWIN Startup, each with its own configuration.
 */
using System.Linq;
using System.Net.Http.Formatting;
using System.Web.Http;

using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

using SLib;
using SLib.Logger;
using JalneNia.DataInterfaceServer.Models;
using MethodBase = System.Reflection.MethodBase;
using JalneNia.DataInterfaceServer.Filters;

namespace JalneNia.DataInterfaceServer
{
    public static class WebApiConfig
    {
        public const bool EMIT_DEFAULT = false;

		#region Methods
        public static void Register(HttpConfiguration config)
        {
			ILogWrapper m_Log = LogWrapperManager.GetLogWrapper(MethodBase.GetCurrentMethod().DeclaringType);

            // Web API routes
            config.MapHttpAttributeRoutes();
            // apiKey is optional, so api/CV with no key still reaches ChannelValidation.
            config.Routes.MapHttpRoute("ChannelValidation", "api/CV/{apiKey}", new { controller = "ChannelValidation", apiKey = RouteParameter.Optional });
            config.Routes.MapHttpRoute("Auth", "api/Auth", new { controller = "Auth" });
            config.Routes.MapHttpRoute("GarrilinReceiveReservationTest", "api/GarrilinReceiveReservationTest", new { controller = "GarrilinReceiveReservationTest" });
            config.Routes.MapHttpRoute("GarrilinReceiveReservation", "api/GarrilinReceiveReservation", new { controller = "GarrilinReceiveReservation" });
            config.Routes.MapHttpRoute("About", "api/About", new { controller = "About" });

            // Message handlers run on every request before it is routed to a controller.
            config.MessageHandlers.Add(new CompressedRequestHandler());

            // First throws if no JSON formatter is registered.
            var jsonFormatter = config.Formatters.OfType<JsonMediaTypeFormatter>().First();
            // JSON uses camel-case property names and ISO dates with no time zone conversion.
            jsonFormatter.SerializerSettings.ContractResolver = new CamelCasePropertyNamesContractResolver();
            jsonFormatter.SerializerSettings.DateFormatHandling = DateFormatHandling.IsoDateFormat;
            jsonFormatter.SerializerSettings.DateTimeZoneHandling = DateTimeZoneHandling.Unspecified;
            jsonFormatter.SerializerSettings.Converters.Add(new GarrilinReceiveReservationModelConverter());

            // Reading APIKey here generates and caches the key at start; the key is then logged at
            // debug level.
            var key = ApiTools.APIKey;
            m_Log.DebugFormat("APIKey: {0}", key);
            // ApiTools.Version is formatted by Version.ToString, so all four parts appear.
            m_Log.DebugFormat("Application Started {0}...", ApiTools.Version);
        }
        #endregion
    }
}
