/*
 * Describes the version-1 reservation message that the converter populates when apiVersion is "1"
 * or "1.0" and no cancelledTrip key exists. Its shapes resemble the unversioned model but carry
 * Required flags. Always properties must be present and non-null, or Populate throws and the
 * converter returns a 1002 error. Default properties may be missing or null. FromJson reads it
 * directly with default settings and skips the converter's version check.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace JalneNia.DataInterfaceServer.Models
{
    [DataContract]
    public class GarrilinReceiveReservationModel_V1_0 : IGarrilinReceiveDataModel
    {
        [JsonProperty("apiKey", Required = Required.Always)]
        public string ApiKey { get; set; }

        [JsonProperty("apiVersion", Required = Required.Always)]
        public string ApiVersion { get; set; }

        [JsonProperty("publishTime", Required = Required.Always)]
        public DateTime PublishTime { get; set; }

        /// <summary>
        /// Optional, so a message without a trip passes validation, and consumers must handle a
        /// null Trip.
        /// </summary>
        [JsonProperty("trip", Required = Required.Default)]
        public Trip_V1_0 Trip { get; set; }

        /// <summary>
        /// Fixed tag that the converter's callers use to tell this result apart from cancellation
        /// and error models.
        /// </summary>
        [JsonIgnore]
        public ReceiveReservationModelType ModelType { get; } = ReceiveReservationModelType.Reservation;

        public static GarrilinReceiveReservationModel_V1_0 FromJson(string json) => JsonConvert.DeserializeObject<GarrilinReceiveReservationModel_V1_0>(json);
    }

    public class Trip_V1_0
    {
        [JsonProperty("reservationNumber", Required = Required.Always)]
        public string ReservationNumber { get; set; }

        [JsonProperty("reservationSource", Required = Required.Always)]
        public string ReservationSource { get; set; }

        [JsonProperty("serviceProvider", Required = Required.Always)]
        public string ServiceProvider { get; set; }

        [JsonProperty("accountName", Required = Required.Default)]
        public string AccountName { get; set; }

        [JsonProperty("eventRoadshow", Required = Required.Default)]
        public EventRoadshow_V1_0 EventRoadshow { get; set; }

        [JsonProperty("passengerDetails", Required = Required.Always)]
        public PassengerDetails_V1_0 PassengerDetails { get; set; }

        [JsonProperty("pickupDetails", Required = Required.Always)]
        public PickupDetails_V1_0 PickupDetails { get; set; }

        [JsonProperty("dropoffDetails", Required = Required.Default)]
        public DropoffDetails_V1_0 DropoffDetails { get; set; }

        /// <summary>
        /// No Required value is given, so this behaves as Default: it may be absent or null.
        /// </summary>
        [JsonProperty("reservationStops")]
        public List<ReservationStop_V1_0> ReservationStops { get; set; }

        /// <summary>
        /// The key must be present; false is accepted, null is rejected.
        /// </summary>
        [JsonProperty("greeterRequested", Required = Required.Always)]
        public bool GreeterRequested { get; set; }

        [JsonProperty("mobileNumber", Required = Required.Always)]
        public string MobileNumber { get; set; }
        
        [JsonProperty("phoneNumber", Required = Required.Default)]
        public string PhoneNumber { get; set; }

        [JsonProperty("phoneNumberExtension", Required = Required.Default)]
        public string PhoneNumberExtension { get; set; }

        /// <summary>
        /// Must be present, but 0 is a valid value.
        /// </summary>
        [JsonProperty("bagsCount", Required = Required.Always)]
        public int BagsCount { get; set; }

        [JsonProperty("tripType", Required = Required.Always)]
        public string TripType { get; set; }

        [JsonProperty("vehicleType", Required = Required.Always)]
        public string VehicleType { get; set; }

        [JsonProperty("serviceType", Required = Required.Always)]
        public string ServiceType { get; set; }

        [JsonProperty("bookedBy", Required = Required.Always)]
        public string BookedBy { get; set; }

        [JsonProperty("bookedByPhone", Required = Required.Always)]
        public string BookedByPhone { get; set; }

        [JsonProperty("status", Required = Required.Always)]
        public string Status { get; set; }

        [JsonProperty("itinerary", Required = Required.Default)]
        public string Itinerary { get; set; }

        [JsonProperty("reservationPreferences", Required = Required.Default)]
        public List<ReservationPreference_V1_0> ReservationPreferences { get; set; }

        [JsonProperty("specialRequests", Required = Required.Default)]
        public string SpecialRequests { get; set; }

        /// <summary>
        /// Required as a string, so "0" passes, while a missing key or an explicit null fails.
        /// </summary>
        [JsonProperty("priceEstimate", Required = Required.Always)]
        public string PriceEstimate { get; set; }

        [JsonProperty("paymentType", Required = Required.Always)]
        public string PaymentType { get; set; }

        [JsonProperty("specialInputs", Required = Required.Default)]
        public List<SpecialInput_V1_0> SpecialInputs { get; set; }

        /// <summary>
        /// Optional, so an absent key reads as false.
        /// </summary>
        [JsonProperty("isNewTrip", Required = Required.Default)]
        public bool IsNewTrip { get; set; }

        [JsonProperty("reservationVersion", Required = Required.Default)]
        public string ReservationVersion { get; set; }

        /// <summary>
        /// Required like PublishTime, so a trip without an update time fails the whole read.
        /// </summary>
        [JsonProperty("updateTime", Required = Required.Always)]
        public DateTime UpdateTime { get; set; }
    }
}
