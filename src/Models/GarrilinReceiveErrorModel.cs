/*
 * Holds the error result that the receive converter returns in place of an exception, carrying an
 * HTTP status, a numeric response code and a message. FromJson and the ToJson extension convert it
 * to and from indented JSON with Json.NET's default settings.
 */
using Newtonsoft.Json;
using System;
using System.Net;
using System.Runtime.Serialization;

namespace JalneNia.DataInterfaceServer.Models
{
    [DataContract]
    public class GarrilinReceiveErrorModel : IGarrilinReceiveDataModel
    {
        [JsonProperty("apiKey", Required = Required.Always)]
        public string ApiKey { get; set; }

        [JsonProperty("apiVersion", Required = Required.Always)]
        public string ApiVersion { get; set; }

        [JsonProperty("publishTime", Required = Required.Always)]
        public DateTime PublishTime { get; set; }

        /// <summary>
        /// Optional: error results that the converter builds leave it null.
        /// </summary>
        [JsonProperty("trip", Required = Required.Default)]
        public Trip_V1_0 Trip { get; set; }

        /// <summary>
        /// With default settings the enum is written as its number, so BadRequest appears as
        /// "httpCode": 400.
        /// </summary>
        [JsonProperty("httpCode", Required = Required.Always)]
        public HttpStatusCode httpResponseCode { get; set; }

        [JsonProperty("responseCode", Required = Required.Always)]
        public int ResponseCode { get; set; }

        [JsonProperty("message", Required = Required.Always)]
        public string Message { get; set; }

        /// <summary>
        /// Default settings still enforce the Required flags, so a payload without message or
        /// responseCode makes this throw.
        /// </summary>
        public static GarrilinReceiveErrorModel FromJson(string json) => JsonConvert.DeserializeObject<GarrilinReceiveErrorModel>(json);
        [JsonIgnore]
        public ReceiveReservationModelType ModelType { get; } = ReceiveReservationModelType.Error;
    }

    public static class GarrilinReceiveReservationErrorSerialize
    {
        public static string ToJson(this GarrilinReceiveErrorModel self) => JsonConvert.SerializeObject(self, Formatting.Indented);
    }

    internal static class GarrilinReceiveReservationErrorConverter
    {
        /// <summary>
        /// Ignores $-prefixed metadata and keeps date strings as plain strings during token
        /// parsing. The ISO converter then reads them, treating a time without an offset as UTC.
        /// </summary>
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            Converters =
            {
                new Newtonsoft.Json.Converters.IsoDateTimeConverter { DateTimeStyles = System.Globalization.DateTimeStyles.AssumeUniversal }
            }
        };
    }
}
