/*
 * Newtonsoft.Json models for a version 1.0 trip payload. Fields marked Required.Always must be
 * present and non-null, or deserialization throws a JsonSerializationException; Required.Default
 * fields may be absent and keep their type's default. Pickup, dropoff and intermediate stops share
 * LocationDetails_V1_0, whose ignored StopTime and StopSequence let callers read a time or an
 * order from any location without checking its concrete type.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace JalneNia.DataInterfaceServer.Models
{
    public class EventRoadshow_V1_0
    {
        [JsonProperty("eventRoadshowCode", Required = Required.Default)]
        public string EventRoadshowCode { get; set; }

        [JsonProperty("eventRoadshowName", Required = Required.Default)]
        public string EventRoadshowName { get; set; }
    }

    /// <summary>
    /// firstName and lastName are the only fields that must be sent; every other passenger field
    /// may be missing.
    /// </summary>
    public class PassengerDetails_V1_0
    {
        [JsonProperty("firstName", Required = Required.Always)]
        public string FirstName { get; set; }

        [JsonProperty("lastName", Required = Required.Always)]
        public string LastName { get; set; }

        [JsonProperty("mobileNumber", Required = Required.Default)]
        public string MobileNumber { get; set; }

        [JsonProperty("faxNumber", Required = Required.Default)]
        public string FaxNumber { get; set; }

        [JsonProperty("emailAddress", Required = Required.Default)]
        public string EmailAddress { get; set; }

        [JsonProperty("serviceLevel", Required = Required.Default)]
        public string ServiceLevel { get; set; }

        /// <summary>
        /// An absent passengerCount leaves 0, since an int cannot hold null.
        /// </summary>
        [JsonProperty("passengerCount", Required = Required.Default)]
        public int PassengerCount { get; set; }

        /// <summary>
        /// Stays null when the key is absent, so callers must check it before iterating.
        /// </summary>
        [JsonProperty("passengerNames", Required = Required.Default)]
        public List<PassengerNames_V1_0> PassengerNames { get; set; }
    }

    public class PassengerNames_V1_0
    {
        [JsonProperty("firstName", Required = Required.Always)]
        public string FirstName { get; set; }

        [JsonProperty("lastName", Required = Required.Always)]
        public string LastName { get; set; }

        /// <summary>
        /// false when isPrimary is absent.
        /// </summary>
        [JsonProperty("isPrimary", Required = Required.Default)]
        public bool IsPrimary { get; set; }
    }

    /// <summary>
    /// Shared base for pickup, dropoff and stop locations. Only locationType is required, so
    /// addressDetails and transportationCenterDetails may be null, either one, both or neither.
    /// </summary>
    public class LocationDetails_V1_0
    {
        [JsonProperty("locationType", Required = Required.Always)]
        public string LocationType { get; set; }

        [JsonProperty("addressDetails", Required = Required.Default)]
        public AddressDetails_V1_0 AddressDetails { get; set; }

        [JsonProperty("transportationCenterDetails", Required = Required.Default)]
        public TransportationCenterDetails_V1_0 TransportationCenterDetails { get; set; }

        /// <summary>
        /// Not read from JSON, and null in the base class. Each subclass overrides exactly one of
        /// these two members, and the other stays null.
        /// </summary>
        [JsonIgnore]
        public virtual DateTime? StopTime => null;

        [JsonIgnore]
        public virtual int? StopSequence => null;

        [JsonProperty("locationInstructions", Required = Required.Default)]
        public string LocationInstructions { get; set; }

        [JsonProperty("specialInstructions", Required = Required.Default)]
        public string SpecialInstructions { get; set; }
    }

    public class PickupDetails_V1_0 : LocationDetails_V1_0
    {
        /// <summary>
        /// Required, unlike dropoffTime, so a payload without a pickup time fails to deserialize.
        /// </summary>
        [JsonProperty("pickupTime", Required = Required.Always)]
        public DateTime PickupTime { get; set; }

        /// <summary>
        /// PickupTime is a non-nullable DateTime, so a pickup always reports a StopTime.
        /// </summary>
        public override DateTime? StopTime => PickupTime;
    }

    public class DropoffDetails_V1_0 : LocationDetails_V1_0
    {
        [JsonProperty("dropoffTime", Required = Required.Default)]
        public DateTime? DropoffTime { get; set; }

        /// <summary>
        /// Null whenever dropoffTime is absent.
        /// </summary>
        public override DateTime? StopTime => DropoffTime;
    }

    public class ReservationStop_V1_0 : LocationDetails_V1_0
    {
        /// <summary>
        /// The JSON key stopSequence binds here, not to the StopSequence override, which only
        /// mirrors this value.
        /// </summary>
        [JsonProperty("stopSequence", Required = Required.Always)]
        public int Sequence { get; set; }

        [JsonProperty("stopNotes", Required = Required.Default)]
        public string StopNotes { get; set; }

        /// <summary>
        /// A stop leaves StopTime null, because it overrides only StopSequence.
        /// </summary>
        public override int? StopSequence => Sequence;
    }

    public class AddressDetails_V1_0
    {
        [JsonProperty("name", Required = Required.Default)]
        public string Name { get; set; }

        [JsonProperty("addressLine1", Required = Required.Default)]
        public string AddressLine1 { get; set; }

        [JsonProperty("addressLine2", Required = Required.Default)]
        public string AddressLine2 { get; set; }

        [JsonProperty("city", Required = Required.Default)]
        public string City { get; set; }

        [JsonProperty("stateCode", Required = Required.Default)]
        public string StateCode { get; set; }

        [JsonProperty("zipCode", Required = Required.Default)]
        public string ZipCode { get; set; }

        [JsonProperty("country", Required = Required.Default)]
        public string Country { get; set; }
    }

    public class TransportationCenterDetails_V1_0
    {
        [JsonProperty("transportationCenterName", Required = Required.Default)]
        public string TransportationCenterName { get; set; }

        [JsonProperty("transportationCenterCode", Required = Required.Default)]
        public string TransportationCenterCode { get; set; }

        [JsonProperty("carrierName", Required = Required.Default)]
        public string CarrierName { get; set; }

        [JsonProperty("carrierCode", Required = Required.Default)]
        public string CarrierCode { get; set; }

        [JsonProperty("carrierNumber", Required = Required.Default)]
        public string CarrierNumber { get; set; }

        [JsonProperty("source", Required = Required.Default)]
        public string Source { get; set; }

        [JsonProperty("destination", Required = Required.Default)]
        public string Destination { get; set; }

        [JsonProperty("arrivalTime", Required = Required.Default)]
        public DateTime? ArrivalTime { get; set; }

        [JsonProperty("departureTime", Required = Required.Default)]
        public DateTime? DepartureTime { get; set; }

        /// <summary>
        /// Prefers arrival over departure. With arrivalTime 10:30 and departureTime 08:00 it gives
        /// 10:30; with only departureTime it gives 08:00; with neither it gives null.
        /// </summary>
        [JsonIgnore]
        public DateTime? CarrierTime => ArrivalTime ?? DepartureTime;

        /// <summary>
        /// Both flags read as false when their keys are absent.
        /// </summary>
        [JsonProperty("domestic", Required = Required.Default)]
        public bool Domestic { get; set; }

        [JsonProperty("privateAviation", Required = Required.Default)]
        public bool PrivateAviation { get; set; }

        /// <summary>
        /// These are kept apart from the address's own stateCode and country and are filled only
        /// from this object.
        /// </summary>
        [JsonProperty("stateCode", Required = Required.Default)]
        public string StateCode { get; set; }

        [JsonProperty("country", Required = Required.Default)]
        public string Country { get; set; }
    }

    public class ReservationPreference_V1_0
    {
        [JsonProperty("type", Required = Required.Default)]
        public string Type { get; set; }

        [JsonProperty("value", Required = Required.Default)]
        public string Value { get; set; }
    }

    public class SpecialInput_V1_0
    {
        [JsonProperty("type", Required = Required.Default)]
        public string Type { get; set; }

        [JsonProperty("label", Required = Required.Default)]
        public string Label { get; set; }

        [JsonProperty("value", Required = Required.Default)]
        public string Value { get; set; }
    }
}
