/*
 * Extends the Booking base type with three lists, created empty at construction, for passengers,
 * points and requests, plus two read-only lookups that search the point list. StartPoint returns
 * the first pickup point and EndPoint the first drop-off point. ToString gives a short tag built
 * from the Id.
 */
using SLib;
using JalneNia.CommonClasses;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace JalneNia.DataInterfaceServer.Models
{
    [DataContract]
    public class BookingModel : Booking
    {
        public override string ToString()
        {
            return string.Format("Booking:[{0}]", Id);
        }

        public BookingPoint StartPoint
        {
            get
            {
                // A point with no type counts as 0 through GetValueOrDefault. When no point
                // matches, this returns null, and so does EndPoint.
                return BookingPointList.FirstOrDefault(bp => bp.RefBookingPointType.GetValueOrDefault() == (int)BookingPointTypeEnum.Pickup);
            }
        }

        public BookingPoint EndPoint
        {
            get
            {
                return BookingPointList.FirstOrDefault(bp => bp.RefBookingPointType.GetValueOrDefault() == (int)BookingPointTypeEnum.DropOff);
            }
        }

        public TDList<BookingPassenger> BookingPassengerList { get; set; } = new TDList<BookingPassenger>();

        public TDList<BookingPoint> BookingPointList { get; set; } = new TDList<BookingPoint>();

        public TDList<BookingRequest> RequestList { get; set; } = new TDList<BookingRequest>();
    }
}
