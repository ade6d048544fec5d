/*
 * Holds fixed numeric codes for job and message statuses.
 */
using System.Data.Common;

namespace JalneNia.DataInterfaceServer.DataProvider
{
    public static class HardCodedValues
    {
        /// <summary>
        /// Values are explicit and jump from 11 to 16, so a stored number maps by value; a number
        /// such as 12 still casts without error but matches no member.
        /// </summary>
        public enum EnumJobStatuses
        {
            Preallocated = 1,
            Missed = 2,
            Queued = 3,
            Sent = 4,
            Started = 5,
            Completed = 6,
            Incompleted = 7,
            Unallocated = 8,
            Cancelled = 9,
            Suspended = 10,
            Confirmed = 11,
            Invoiced = 16,
            Accepted = 17,
            EnRoute = 18
        }

        public enum EnumMessageStatus
        {
            Queued = 1,
            Sent = 2,
            Read = 3,
            Deleted = 10
        }
    }
}
