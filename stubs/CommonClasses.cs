// Stand-in for JalneNia.CommonClasses (the company's shared entity library, not served by any
// registry): the members DataBaseAccess and BookingModel use; columns map to them by name.
using System;
using System.Runtime.Serialization;

namespace JalneNia.CommonClasses
{
    public enum BookingPointTypeEnum { Pickup = 1, DropOff = 2, Stop = 3 }

    [DataContract]
    public class Booking
    {
        public long? Id { get; set; }
        public string BookingNumber { get; set; }
        public DateTime BookingDate { get; set; }
        public string ClientReferenceNo { get; set; }
        public string FirstPassengerFirstName { get; set; }
        public string FirstPassengerLastName { get; set; }
        public string BookingPaxEmail { get; set; }
        public string ContactRequester { get; set; }
        public string ContactRequesterPhone { get; set; }
        public int NoOfBags { get; set; }
        public int NoOfPax { get; set; }
        public string AdminInstructions { get; set; }
        public string ClientInstructions { get; set; }
        public string ChauffeurInstructions { get; set; }
        public long? RefClient { get; set; }
        public long? RefVehicleTypeRequest { get; set; }
        public long? RefBookingType { get; set; }
        public long? RefBookingStatus { get; set; }
        public long? RefPort { get; set; }
        public long? RefSupplier { get; set; }
        public bool AsDirected { get; set; }
        public bool IsModified { get; set; }
    }

    public class BookingPoint
    {
        public long? Id { get; set; }
        public long? RefBookingPointType { get; set; }
        public string Description { get; set; }
        public string AddressDescription { get; set; }
        public string AddressLine { get; set; }
        public long? RefFacility { get; set; }
        public long? RefSuburb { get; set; }
        public string SuburbDescription { get; set; }
        public long? SuburbRefState { get; set; }
        public DateTime? ETA { get; set; }
        public string FlightNo { get; set; }
        public string SpecialInstructions { get; set; }
        public int? LegNo { get; set; }
    }

    public class BookingPassenger
    {
        public long? Id { get; set; }
        public string PassengerFirstName { get; set; }
        public string PassengerLastName { get; set; }
        public string PassengerPhoneNo { get; set; }
        public string PassengerEmail { get; set; }
    }

    public class BookingRequest
    {
        public long? Id { get; set; }
    }

    public class Parameters
    {
        public long? Id { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class Mapping
    {
        public long? Id { get; set; }
        public int RefMappingType { get; set; }
        public string ExternalRef { get; set; }
        public long? InternalRef { get; set; }
        public bool DontMap { get; set; }
        public bool IsActive { get; set; }
    }

    public class VehicleType
    {
        public long? Id { get; set; }
        public string Description { get; set; }
    }

    public class BookingStatus
    {
        public long? Id { get; set; }
        public string Description { get; set; }
    }

    public class State
    {
        public long? Id { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
    }

    public class Suburb
    {
        public long? Id { get; set; }
        public string Description { get; set; }
        public string PostCode { get; set; }
        public long? RefState { get; set; }
        public bool IsActive { get; set; }
    }

    public class Port
    {
        public long? Id { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string PostCode { get; set; }
        public long? RefCountry { get; set; }
        public bool EtgFlag { get; set; }
        public bool IsActive { get; set; }
    }

    public class Facility
    {
        public long? Id { get; set; }
        public string Description { get; set; }
        public long? RefPort { get; set; }
        public long? RefSuburb { get; set; }
        public bool IsActive { get; set; }
    }

    public class Flight
    {
        public long? Id { get; set; }
        public string FlightNo { get; set; }
        public long? RefPort { get; set; }
        public long? RefFacility { get; set; }
        public bool IsActive { get; set; }
    }

    public class Supplier
    {
        public long? Id { get; set; }
        public long? RefPort { get; set; }
        public bool IsInternational { get; set; }
        public string VehicleTypeDelimitedIDs { get; set; }
        public bool IsActive { get; set; }
    }
}
