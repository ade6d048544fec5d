/*
 * Describes the cancellation message that the converter fills when a version-1 payload contains a
 * cancelledTrip key. Json.NET populates it, and each Required.Always property must be present and
 * non-null, or the read fails and the converter returns an error model instead.
 */
using Newtonsoft.Json;
using System;
using System.Runtime.Serialization;

namespace JalneNia.DataInterfaceServer.Models
{
    [DataContract]
    public class GarrilinReceiveCancellationModel_V1_0 : IGarrilinReceiveDataModel
    {
        /// <summary>
        /// Excluded from JSON, so it stays 0 after a read unless code sets it.
        /// </summary>
        [JsonIgnore]
        public long RefClient { get; set; }
        [JsonProperty("apiKey", Required = Required.Always)]
        public string ApiKey { get; set; }

        [JsonProperty("apiVersion", Required = Required.Always)]
        public string ApiVersion { get; set; }

        [JsonProperty("publishTime", Required = Required.Always)]
        public DateTime PublishTime { get; set; }

        [JsonProperty("cancelledTrip", Required = Required.Always)]
        public CancelledTrip_V1_0 CancelledTrip { get; set; }

        /// <summary>
        /// A fixed tag that lets callers branch on the result without type checks.
        /// </summary>
        [JsonIgnore]
        public ReceiveReservationModelType ModelType { get; } = ReceiveReservationModelType.Cancellation;
    }

    public class CancelledTrip_V1_0
    {
        [JsonProperty("reservationNumber", Required = Required.Always)]
        public string ReservationNumber { get; set; }

        /// <summary>
        /// Even though this is nullable, Required.Always rejects both a missing key and an explicit
        /// null.
        /// </summary>
        [JsonProperty("cancellationTime", Required = Required.Always)]
        public DateTime? CancellationTime { get; set; }

        [JsonProperty("cancellationNumber", Required = Required.Always)]
        public string CancellationNumber { get; set; }
    }

}
