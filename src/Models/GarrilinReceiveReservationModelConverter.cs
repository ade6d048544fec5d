/*
 * A Json.NET converter for the IGarrilinReceiveDataModel interface that loads the incoming object
 * and chooses a concrete model from its apiVersion and whether a cancelledTrip key is present. It
 * then lets the serializer populate that model. Failures such as malformed JSON, a missing version
 * or a missing required field come back as a GarrilinReceiveErrorModel rather than an exception,
 * so callers check ModelType. Writing is refused, and StandardSerializerSettings builds settings
 * with this converter installed.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Collections.Generic;

namespace JalneNia.DataInterfaceServer.Models
{
    public class GarrilinReceiveReservationModelConverter : JsonConverter
    {
        /// <summary>
        /// With CanWrite false, Json.NET serializes through its default path and does not route
        /// writes here.
        /// </summary>
        public override bool CanWrite { get { return false; } }
        public override bool CanRead { get { return true; } }
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(IGarrilinReceiveDataModel);
        }
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new InvalidOperationException("Use default serialization.");
        }

        public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue, JsonSerializer serializer)
        {
            JObject jsonObject = null;
            try
            {
                // Loads the whole object so its keys can be inspected before a target type is
                // chosen.
                jsonObject = JObject.Load(reader);
                IGarrilinReceiveDataModel retModel = null;

                string apiVersion = GetApiVersion(jsonObject);
                // A missing key gives null through GetApiVersion, and the throw below ends in the
                // catch as a 400 with code 1002.
                if (apiVersion == null)
                {
                    throw new Exception("apiVersion not specified");
                }
                // Matching is on the exact string, so "1.00" or " 1" falls to the default branch.
                switch (apiVersion)
                {
                    case "1":
                    case "1.0":
                        // Only the key's presence counts, so "cancelledTrip": null still picks the
                        // cancellation model, and Populate then fails its Required.Always rule,
                        // giving a 1002 error.
                        if(IsCancellation_V1_0(jsonObject))
                        {
                            retModel = new GarrilinReceiveCancellationModel_V1_0();
                            break;

                        }
                        retModel = new GarrilinReceiveReservationModel_V1_0();
                        break;
                    default:
                        // An unsupported version returns 401 with code 2 at once, without
                        // populating, so ApiKey and PublishTime stay unset.
                        return new GarrilinReceiveErrorModel
                        {
                            httpResponseCode = HttpStatusCode.Unauthorized,
                            ResponseCode = 2,
                            Message = string.Format("Api version [{0}]: not supported", apiVersion),
                        };
                }

                // A fresh reader over the loaded object lets the caller's serializer, with its
                // settings, apply the Required attributes on the chosen type.
                serializer.Populate(jsonObject.CreateReader(), retModel);

                return retModel;
            }
            catch (Exception ex)
            {
                // Any exception above, from parsing or from Populate, becomes a 400 result
                // carrying code 1002 and the exception's message.
                return new GarrilinReceiveErrorModel()
                {
                    httpResponseCode = HttpStatusCode.BadRequest,
                    ResponseCode = 1002,
                    Message = ex.Message
                };
            }
        }

        public static JsonSerializerSettings StandardSerializerSettings
        {
            // Builds a new settings object on each read, so changes a caller makes do not leak to
            // other callers.
            get { return new JsonSerializerSettings() { Converters = new List<JsonConverter>() { new GarrilinReceiveReservationModelConverter() } }; }
        }

        /// <summary>
        /// Returns the first key that matches without regard to case. A JSON null yields a
        /// null-typed token, not a C# null.
        /// </summary>
        private JToken FindValueInJson(JObject jsonObject, string key)
        {
            foreach (var childElement in jsonObject)
            {
                if (childElement.Key.Equals(key, System.StringComparison.OrdinalIgnoreCase))
                {
                    return childElement.Value;
                }
            }
            return null;
        }

        private string GetApplicationKey(JObject jsonObject)
        {
            var prop = FindValueInJson(jsonObject, "apiKey");
            return prop.Value<string>();
        }

        private string GetApiVersion(JObject jsonObject)
        {
            var prop = FindValueInJson(jsonObject, "apiVersion");
            // The null-conditional operator gives null when the key is absent, which the caller
            // treats as "apiVersion not specified".
            return prop?.Value<string>();
        }

        private bool IsCancellation_V1_0(JObject jsonObject)
        {
            var prop = FindValueInJson(jsonObject, "cancelledTrip");
            return prop != null;
        }
    }
}
