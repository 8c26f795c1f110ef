using System;
using System.Collections.Generic;

namespace selvino.Services
{
    /// <summary>
    /// A route's stops (Map) and its departures from each stop (Details), matched by Index.
    /// </summary>
    public class MiritecDepartures
    {
        public List<Map> Map { get; set; }
        public List<Detail> Details { get; set; }
    }

    public class Detail
    {
        public int Index { get; set; }
        public DateTime DepartureDate { get; set; }
        public DateTime DepartureDateLocal { get; set; }
        public DateTime OrderDeadline { get; set; }
        public int AvailableNoOfPassengerSeats { get; set; }
        public int MaxNoOfPassengerSeats { get; set; }
    }

    /// <summary>
    /// A stop of a booked trip, as the route's Map gave it.
    /// </summary>
    public class MiritecStation
    {
        public int Index { get; set; }
        public string Place { get; set; }
    }

    public class MiritecBookingResult
    {
        public string BookingNumber { get; set; }
    }

    public class MiritecOrder
    {
        public string Id { get; set; }
        public string BookingNumber { get; set; }
        public DateTime TimeOfDeparture { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public bool IsCancelled { get; set; }
    }
}
