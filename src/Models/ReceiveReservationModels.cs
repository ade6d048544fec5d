/*
 * Declares the kinds of received reservation data and their shared header fields.
 */
using System;
using System.Web;

namespace JalneNia.DataInterfaceServer.Models
{
    /// <summary>
    /// Error is 0, so Reservation is 1 and Cancellation is 2.
    /// </summary>
    public enum ReceiveReservationModelType : int { Error = 0, Reservation, Cancellation }

    public interface IGarrilinReceiveDataModel
    {
        ReceiveReservationModelType ModelType { get; }
        string ApiKey { get; set; }
        string ApiVersion { get; set; }
        DateTime PublishTime { get; set; }
    }
}
