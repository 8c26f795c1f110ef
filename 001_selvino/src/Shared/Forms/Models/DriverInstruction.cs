/*
 * Plain data for a single driver stop, filled elsewhere and shown in bound rows. The
 * AddINotifyPropertyChangedInterface attribute makes the PropertyChanged weaver add
 * INotifyPropertyChanged at build time and raise it from each property setter. Every value
 * notifies this way, not only the two flags.
 */
using System;
using PropertyChanged;

namespace Shared.Forms.Models
{
    /// <summary>
    /// One pickup or drop-off for the driver. Notifies changes, so the rows follow IsSelected and
    /// IsUpdatingInstruction.
    /// </summary>
    [AddINotifyPropertyChangedInterface]
    public class DriverInstruction
    {
        public Guid Id { get; set; }
        public string OrderId { get; set; }
        public string BookingNumber { get; set; }
        public DriverAction Action { get; set; }
        public OrderStatuses Status { get; set; }
        public Address Address { get; set; }
        /// <summary>
        /// Stored as given; nothing here converts it to local time, unlike the labels in
        /// PriceOffer.
        /// </summary>
        public DateTime Time { get; set; }
        public TimeSpan Delay { get; set; }
        public int MinutesUtilPickup { get; set; }
        public int NumberOfPassengers { get; set; }
        public string PassengerName { get; set; }
        public string PassengerPhoneNumber { get; set; }
        public string MessageToCar { get; set; }
        public bool CanBeCancelled { get; set; }
        public DriverInstructionTemplate DriverInstructionTemplate { get; set; }
        public bool IsSelected { get; set; }
        public bool IsUpdatingInstruction { get; set; }
    }
}
