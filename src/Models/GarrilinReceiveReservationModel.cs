/*
 * Maps the full reservation payload onto plain classes by Json.NET property name: the envelope,
 * trip, passenger, pickup, drop-off, stops, preferences and special inputs. No property carries a
 * Required flag, so missing keys leave defaults rather than failing.
 * GarrilinReceiveReservationModel does not implement IGarrilinReceiveDataModel, so the receive
 * converter never produces it. It is read through FromJson and written through the ToJson
 * extension. The versioned Trip_V1_0 family has similar shapes but adds required-field rules.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Newtonsoft.Json.Converters;

namespace JalneNia.DataInterfaceServer.Models
{
    /// <summary>
    /// Envelope for one reservation push, with the key, version and publish time around a single
    /// trip.
    /// </summary>
    [DataContract]
    public class GarrilinReceiveReservationModel
    {
        [JsonProperty("apiKey")]
        public string ApiKey { get; set; }

        [JsonProperty("apiVersion")]
        public string ApiVersion { get; set; }

        /// <summary>
        /// Non-nullable, so an absent publishTime leaves DateTime.MinValue instead of signalling a
        /// gap.
        /// </summary>
        [JsonProperty("publishTime")]
        public DateTime PublishTime { get; set; }

        [JsonProperty("trip")]
        public Trip Trip { get; set; }

        /// <summary>
        /// Uses default settings, not the settings holder below, so dates are parsed by Json.NET's
        /// own rules.
        /// </summary>
        public static GarrilinReceiveReservationModel FromJson(string json) => JsonConvert.DeserializeObject<GarrilinReceiveReservationModel>(json);
    }

    /// <summary>
    /// Every member is optional. Missing lists stay null rather than empty, so code that walks
    /// ReservationStops, ReservationPreferences or SpecialInputs has to check for null first.
    /// </summary>
    public class Trip
    {
        [JsonProperty("reservationNumber")]
        public string ReservationNumber { get; set; }

        [JsonProperty("reservationSource")]
        public string ReservationSource { get; set; }

        [JsonProperty("serviceProvider")]
        public string ServiceProvider { get; set; }

        [JsonProperty("accountName")]
        public string AccountName { get; set; }

        [JsonProperty("eventRoadshow")]
        public EventRoadshow EventRoadshow { get; set; }

        /// <summary>
        /// Holds the lead contact and count; the individual names are in
        /// PassengerDetails.PassengerNames.
        /// </summary>
        [JsonProperty("passengerDetails")]
        public PassengerDetails PassengerDetails { get; set; }

        [JsonProperty("pickupDetails")]
        public PickupDetails PickupDetails { get; set; }

        [JsonProperty("dropoffDetails")]
        public DropoffDetails DropoffDetails { get; set; }

        [JsonProperty("reservationStops")]
        public List<ReservationStop> ReservationStops { get; set; }

        /// <summary>
        /// An absent key and an explicit false both read as false.
        /// </summary>
        [JsonProperty("greeterRequested")]
        public bool GreeterRequested { get; set; }

        [JsonProperty("mobileNumber")]
        public string MobileNumber { get; set; }

        [JsonProperty("phoneNumber")]
        public string PhoneNumber { get; set; }

        [JsonProperty("phoneNumberExtension")]
        public string PhoneNumberExtension { get; set; }

        /// <summary>
        /// An absent key gives 0, which cannot be told apart from a reservation sent with zero
        /// bags.
        /// </summary>
        [JsonProperty("bagsCount")]
        public int BagsCount { get; set; }

        [JsonProperty("tripType")]
        public string TripType { get; set; }

        [JsonProperty("vehicleType")]
        public string VehicleType { get; set; }

        [JsonProperty("serviceType")]
        public string ServiceType { get; set; }

        [JsonProperty("bookedBy")]
        public string BookedBy { get; set; }

        [JsonProperty("bookedByPhone")]
        public string BookedByPhone { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("itinerary")]
        public string Itinerary { get; set; }

        [JsonProperty("reservationPreferences")]
        public List<ReservationPreference> ReservationPreferences { get; set; }

        [JsonProperty("specialRequests")]
        public string SpecialRequests { get; set; }

        /// <summary>
        /// Kept as the raw string sent; no number or currency parsing happens here.
        /// </summary>
        [JsonProperty("priceEstimate")]
        public string PriceEstimate { get; set; }

        [JsonProperty("paymentType")]
        public string PaymentType { get; set; }

        [JsonProperty("specialInputs")]
        public List<SpecialInput> SpecialInputs { get; set; }

        /// <summary>
        /// Read as sent; nothing here compares it with ReservationVersion.
        /// </summary>
        [JsonProperty("isNewTrip")]
        public bool IsNewTrip { get; set; }

        [JsonProperty("reservationVersion")]
        public string ReservationVersion { get; set; }

        /// <summary>
        /// Like PublishTime, this falls back to DateTime.MinValue when absent.
        /// </summary>
        [JsonProperty("updateTime")]
        public DateTime UpdateTime { get; set; }
    }

    /// <summary>
    /// Both address forms are read independently of LocationType; neither is checked against it
    /// here.
    /// </summary>
    public class DropoffDetails
    {
        [JsonProperty("locationType")]
        public string LocationType { get; set; }

        [JsonProperty("addressDetails")]
        public AddressDetails AddressDetails { get; set; }

        [JsonProperty("transportationCenterDetails")]
        public DropoffDetailsTransportationCenterDetails TransportationCenterDetails { get; set; }

        /// <summary>
        /// Non-nullable, so a drop-off without a time reads as DateTime.MinValue.
        /// </summary>
        [JsonProperty("dropoffTime")]
        public DateTime DropoffTime { get; set; }

        [JsonProperty("locationInstructions")]
        public string LocationInstructions { get; set; }

        [JsonProperty("specialInstructions")]
        public string SpecialInstructions { get; set; }
    }

    /// <summary>
    /// Shared address shape, used by pickup, drop-off and each reservation stop.
    /// </summary>
    public class AddressDetails
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("addressLine1")]
        public string AddressLine1 { get; set; }

        [JsonProperty("addressLine2")]
        public string AddressLine2 { get; set; }

        [JsonProperty("city")]
        public string City { get; set; }

        [JsonProperty("stateCode")]
        public string StateCode { get; set; }

        [JsonProperty("zipCode")]
        public string ZipCode { get; set; }

        [JsonProperty("country")]
        public string Country { get; set; }
    }

    /// <summary>
    /// The departure-side terminal record: unlike the pickup variant it has Destination,
    /// DepartureTime, PrivateAviation, StateCode and Country, and it has no Source or ArrivalTime.
    /// </summary>
    public class DropoffDetailsTransportationCenterDetails
    {
        [JsonProperty("transportationCenterName")]
        public string TransportationCenterName { get; set; }

        [JsonProperty("transportationCenterCode")]
        public string TransportationCenterCode { get; set; }

        [JsonProperty("carrierName")]
        public string CarrierName { get; set; }

        [JsonProperty("carrierCode")]
        public string CarrierCode { get; set; }

        [JsonProperty("carrierNumber")]
        public string CarrierNumber { get; set; }

        [JsonProperty("destination")]
        public string Destination { get; set; }

        [JsonProperty("departureTime")]
        public DateTime DepartureTime { get; set; }

        /// <summary>
        /// Kept as a string even though PrivateAviation next to it is a bool, so its values pass
        /// through unparsed.
        /// </summary>
        [JsonProperty("domestic")]
        public string Domestic { get; set; }

        [JsonProperty("privateAviation")]
        public bool PrivateAviation { get; set; }

        [JsonProperty("stateCode")]
        public string StateCode { get; set; }

        [JsonProperty("country")]
        public string Country { get; set; }
    }

    public class EventRoadshow
    {
        [JsonProperty("eventRoadshowCode")]
        public string EventRoadshowCode { get; set; }

        [JsonProperty("eventRoadshowName")]
        public string EventRoadshowName { get; set; }
    }

    /// <summary>
    /// PassengerCount and PassengerNames arrive separately and are not checked against each other;
    /// a count of 3 with one name reads without complaint.
    /// </summary>
    public class PassengerDetails
    {
        [JsonProperty("firstName")]
        public string FirstName { get; set; }

        [JsonProperty("lastName")]
        public string LastName { get; set; }

        [JsonProperty("mobileNumber")]
        public string MobileNumber { get; set; }

        [JsonProperty("faxNumber")]
        public string FaxNumber { get; set; }

        [JsonProperty("emailAddress")]
        public string EmailAddress { get; set; }

        [JsonProperty("serviceLevel")]
        public string ServiceLevel { get; set; }

        [JsonProperty("passengerCount")]
        public int PassengerCount { get; set; }

        [JsonProperty("passengerNames")]
        public List<PassengerName> PassengerNames { get; set; }
    }

    /// <summary>
    /// Nothing in this model limits the list to one entry with IsPrimary set.
    /// </summary>
    public class PassengerName
    {
        [JsonProperty("firstName")]
        public string FirstName { get; set; }

        [JsonProperty("lastName")]
        public string LastName { get; set; }

        [JsonProperty("isPrimary")]
        public bool IsPrimary { get; set; }
    }

    /// <summary>
    /// Pickup side of the trip, built the same way as DropoffDetails but using the arrival-side
    /// terminal record.
    /// </summary>
    public class PickupDetails
    {
        [JsonProperty("locationType")]
        public string LocationType { get; set; }

        [JsonProperty("addressDetails")]
        public AddressDetails AddressDetails { get; set; }

        [JsonProperty("transportationCenterDetails")]
        public PickupDetailsTransportationCenterDetails TransportationCenterDetails { get; set; }

        [JsonProperty("pickupTime")]
        public DateTime PickupTime { get; set; }

        [JsonProperty("locationInstructions")]
        public string LocationInstructions { get; set; }

        [JsonProperty("specialInstructions")]
        public string SpecialInstructions { get; set; }
    }

    /// <summary>
    /// The arrival-side terminal record with Source and ArrivalTime. ReservationStop reuses it for
    /// its own terminal details.
    /// </summary>
    public class PickupDetailsTransportationCenterDetails
    {
        [JsonProperty("transportationCenterName")]
        public string TransportationCenterName { get; set; }

        [JsonProperty("transportationCenterCode")]
        public string TransportationCenterCode { get; set; }

        [JsonProperty("carrierName")]
        public string CarrierName { get; set; }

        [JsonProperty("carrierCode")]
        public string CarrierCode { get; set; }

        [JsonProperty("carrierNumber")]
        public string CarrierNumber { get; set; }

        [JsonProperty("source")]
        public string Source { get; set; }

        [JsonProperty("arrivalTime")]
        public DateTime ArrivalTime { get; set; }

        [JsonProperty("domestic")]
        public string Domestic { get; set; }
    }

    /// <summary>
    /// Loose type/value pair; the allowed types are not limited here.
    /// </summary>
    public class ReservationPreference
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }

    /// <summary>
    /// StopSequence comes from the sender, and the list is not sorted by it during the read, so
    /// list order and sequence can differ.
    /// </summary>
    public class ReservationStop
    {
        [JsonProperty("stopSequence")]
        public int StopSequence { get; set; }

        [JsonProperty("stopNotes")]
        public string StopNotes { get; set; }

        [JsonProperty("locationType")]
        public string LocationType { get; set; }

        [JsonProperty("addressDetails")]
        public AddressDetails AddressDetails { get; set; }

        [JsonProperty("transportationCenterDetails")]
        public PickupDetailsTransportationCenterDetails TransportationCenterDetails { get; set; }
    }

    /// <summary>
    /// Like ReservationPreference, but with a Label for display alongside the value.
    /// </summary>
    public class SpecialInput
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("label")]
        public string Label { get; set; }

        [JsonProperty("value")]
        public string Value { get; set; }
    }
    /// <summary>
    /// Writes indented JSON with default settings, so null members are written as explicit nulls.
    /// </summary>
    public static class GarrilinReceiveReservationSerialize
    {
        public static string ToJson(this GarrilinReceiveReservationModel self) => JsonConvert.SerializeObject(self, Formatting.Indented);
    }

    /// <summary>
    /// Same options as the error model's settings holder: metadata ignored, dates kept as strings,
    /// ISO times without an offset read as UTC.
    /// </summary>
    internal static class GarrilinReceiveReservationConverter
    {
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            Converters =
            {
                new IsoDateTimeConverter { DateTimeStyles = System.Globalization.DateTimeStyles.AssumeUniversal }
            }
        };
    }
}
