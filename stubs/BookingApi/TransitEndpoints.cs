// Stand-in for the booking API's scheduled transport: Pelvenix departure places, departures, bookings and receipts, and Miritec routes, stations, departures and trips.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using ZXing;
using ZXing.QrCode;

namespace BookingApi
{
    public enum PelvenixOrderStatus
    {
        None = 0,
        Booked = 1,
        Finished = 2,
        Cancelled = 3,
        PaymentFailed = 4
    }

    /// <summary>
    /// A departure place with its timetable; times are local times of the server.
    /// </summary>
    public class PelvenixCompanyData
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Destination { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public int TicketPrice { get; set; }
        public int Seats { get; set; }
        public int WheelChairs { get; set; }
        public int OrderDeadlineMinutes { get; set; }
        public List<string> DepartureTimes { get; set; }
    }

    public class PelvenixData
    {
        public List<PelvenixCompanyData> Companies { get; set; }
    }

    public class PelvenixOrderBody
    {
        public Guid CompanyId { get; set; }
        public int PaymentMethod { get; set; }
        public int NumberOfSeats { get; set; }
        public int NumberOfWheelchairs { get; set; }
        public DateTime DepartureDate { get; set; }
        public int? PaymentCardId { get; set; }
    }

    public class PelvenixOrderRecord
    {
        public string OrderNumber { get; set; }
        public Guid UserId { get; set; }
        public PelvenixCompanyData Company { get; set; }
        public DateTime DepartureTime { get; set; }
        public int Seats { get; set; }
        public int WheelChairs { get; set; }
        public int PaymentMethod { get; set; }
        public DateTime OrderedAt { get; set; }
        public PelvenixOrderStatus Status { get; set; }

        /// <summary>
        /// A booking whose departure has passed is finished.
        /// </summary>
        public PelvenixOrderStatus StatusNow => Status == PelvenixOrderStatus.Booked && DepartureTime <= DateTime.UtcNow ? PelvenixOrderStatus.Finished : Status;

        /// <summary>
        /// Seats held: booked, or waiting for its Vipps payment.
        /// </summary>
        public bool HoldsSeats => Status is PelvenixOrderStatus.Booked or PelvenixOrderStatus.None;
    }

    public class MiritecStationData
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public double Lat { get; set; }
        public double Lng { get; set; }
        public bool IsDeparture { get; set; }
        public bool IsEndPoint { get; set; }
        /// <summary>
        /// Minutes after the route's start time that the bus is at this station.
        /// </summary>
        public int Minutes { get; set; }
    }

    public class MiritecRouteData
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string RouteColor { get; set; }
        public int Seats { get; set; }
        public int TicketPrice { get; set; }
        public int OrderDeadlineMinutes { get; set; }
        public List<string> DepartureTimes { get; set; }
        public List<MiritecStationData> Stations { get; set; }
    }

    public class MiritecData
    {
        public NamedItem Company { get; set; }
        public string LogoUrl { get; set; }
        public List<MiritecRouteData> Routes { get; set; }
    }

    public class MiritecTripRecord
    {
        public Guid Id { get; set; }
        public string BookingNumber { get; set; }
        public Guid UserId { get; set; }
        public MiritecRouteData Route { get; set; }
        public DateTime Start { get; set; }
        public int FromIndex { get; set; }
        public int ToIndex { get; set; }
        public int Passengers { get; set; }
        public string Comment { get; set; }
        public bool Cancelled { get; set; }
    }

    public static class TransitEndpoints
    {
        public static void Map(RouteGroupBuilder api, WebApplication app, Store store)
        {
            api.MapGet("pelvenix/companies", () => store.Pelvenix.Companies.Select(c => new { c.Id, c.Name, c.Destination, c.Latitude, c.Longitude }));

            api.MapGet("pelvenix/departures", (Guid companyId, string date) =>
            {
                var company = store.Pelvenix.Companies.FirstOrDefault(c => c.Id == companyId);
                if (company == null)
                {
                    return Results.NotFound();
                }
                return Results.Json(Departures(company.DepartureTimes, LocalDate(Store.Time(date) ?? DateTime.UtcNow), 0).Select(d => PelvenixDepartureJson(store, company, d)));
            });

            api.MapPost("pelvenix/orders", (HttpContext c, PelvenixOrderBody body) =>
            {
                var user = Store.User(c);
                var company = store.Pelvenix.Companies.FirstOrDefault(x => x.Id == body?.CompanyId);
                var departure = body?.DepartureDate.ToUniversalTime();
                if (company == null || !Departures(company.DepartureTimes, LocalDate(departure.Value), 0).Contains(departure.Value)
                    || DateTime.UtcNow > departure.Value.AddMinutes(-company.OrderDeadlineMinutes)
                    || body.NumberOfSeats < 0 || body.NumberOfWheelchairs < 0 || body.NumberOfSeats + body.NumberOfWheelchairs == 0
                    || body.NumberOfSeats > SeatsLeft(store, company, departure.Value).Seats || body.NumberOfWheelchairs > SeatsLeft(store, company, departure.Value).WheelChairs
                    || !(body.PaymentMethod == PaymentMethods.Vipps || (body.PaymentMethod == PaymentMethods.InApp && user.Cards.Any(x => x.Id == body.PaymentCardId))))
                {
                    return Results.BadRequest();
                }
                var order = new PelvenixOrderRecord
                {
                    OrderNumber = "P" + store.NewBookingNumber(),
                    UserId = user.Id,
                    Company = company,
                    DepartureTime = departure.Value,
                    Seats = body.NumberOfSeats,
                    WheelChairs = body.NumberOfWheelchairs,
                    PaymentMethod = body.PaymentMethod,
                    OrderedAt = DateTime.UtcNow,
                    Status = body.PaymentMethod == PaymentMethods.InApp ? PelvenixOrderStatus.Booked : PelvenixOrderStatus.None
                };
                store.PelvenixOrders.Add(order);
                return Results.Json(new { order.OrderNumber });
            });

            api.MapGet("pelvenix/orders/{orderNumber}/receipt", (HttpContext c, string orderNumber) =>
            {
                var order = store.PelvenixOrders.FirstOrDefault(o => o.OrderNumber == orderNumber && o.UserId == Store.User(c).Id);
                return order == null ? Results.NotFound() : Results.Json(ReceiptJson(order, Store.BaseUrl(c.Request)));
            });

            api.MapGet("pelvenix/receipts", (HttpContext c) => store.PelvenixOrders
                .Where(o => o.UserId == Store.User(c).Id && o.Status != PelvenixOrderStatus.None)
                .OrderByDescending(o => o.DepartureTime)
                .Select(o => ReceiptJson(o, Store.BaseUrl(c.Request))));

            // Cancelling is possible until an hour and a half before departure.
            api.MapPut("pelvenix/orders/{orderNumber}/cancel", (HttpContext c, string orderNumber) =>
            {
                var order = store.PelvenixOrders.FirstOrDefault(o => o.OrderNumber == orderNumber && o.UserId == Store.User(c).Id);
                if (order == null)
                {
                    return Results.NotFound();
                }
                if (order.StatusNow != PelvenixOrderStatus.Booked || order.DepartureTime < DateTime.UtcNow.AddMinutes(90))
                {
                    return Results.Conflict();
                }
                order.Status = PelvenixOrderStatus.Cancelled;
                return Results.Ok();
            });

            // The ticket image: public, as image loaders send no token. Its QR code holds the order number.
            app.MapGet("/tickets/{orderNumber}.svg", (string orderNumber) =>
            {
                var order = store.PelvenixOrders.FirstOrDefault(o => o.OrderNumber == orderNumber);
                return order == null ? Results.NotFound() : Results.Text(QrSvg(order.OrderNumber), "image/svg+xml");
            });

            api.MapGet("miritec/nearbyRoutes", (double latitude, double longitude) => store.Miritec.Routes
                .Where(r => r.Stations.Any(s => Geo.Km(latitude, longitude, s.Lat, s.Lng) < 50))
                .OrderBy(r => r.Stations.Min(s => Geo.Km(latitude, longitude, s.Lat, s.Lng)))
                .Select(r => new
                {
                    r.Id,
                    r.Name,
                    Stations = r.Stations.Select(s => new { s.Lat, s.Lng, Icon = s.IsDeparture ? "departure" : "stop", s.Name, s.Description, s.IsDeparture }),
                    Route = r.Stations.Select(s => new { s.Lat, s.Lng }),
                    r.RouteColor,
                    LastUpdated = DateTime.UtcNow
                }));

            // id is a route, or the company (then its first route); the departures of the next seven days.
            api.MapGet("miritec/departures", (Guid id, string dateTimeNow) =>
            {
                var route = Routes(store, id).FirstOrDefault();
                if (route == null)
                {
                    return Results.NotFound();
                }
                var now = Store.Time(dateTimeNow) ?? DateTime.UtcNow;
                var starts = Departures(route.DepartureTimes, LocalDate(now), 7).Where(d => d > now).ToList();
                return Results.Json(new
                {
                    RouteId = route.Id,
                    RouteName = route.Name,
                    Map = route.Stations.Select((s, i) => new
                    {
                        id = route.Id + "-" + i,
                        Place = s.Name,
                        Latitude = s.Lat.ToString(CultureInfo.InvariantCulture),
                        Longitude = s.Lng.ToString(CultureInfo.InvariantCulture),
                        s.IsDeparture,
                        s.IsEndPoint,
                        Index = i
                    }),
                    Details = route.Stations.SelectMany((s, i) => starts.Select(start => new
                    {
                        Index = i,
                        DepartureDate = start.AddMinutes(s.Minutes),
                        DepartureDateLocal = DateTime.SpecifyKind(start.AddMinutes(s.Minutes).ToLocalTime(), DateTimeKind.Unspecified),
                        OrderDeadline = start.AddMinutes(-route.OrderDeadlineMinutes),
                        AvailableNoOfPassengerSeats = route.Seats - Booked(store, route, start),
                        MaxNoOfPassengerSeats = route.Seats
                    }))
                });
            });

            api.MapGet("miritec/getdeparturesbydate", (Guid companyId, string date) => Routes(store, companyId)
                .SelectMany(r => Departures(r.DepartureTimes, LocalDate(Store.Time(date) ?? DateTime.UtcNow), 0).Select(start => new
                {
                    DepartureDate = start,
                    OrderDeadLine = start.AddMinutes(-r.OrderDeadlineMinutes),
                    AvailableNoOfPassengerSeats = r.Seats - Booked(store, r, start),
                    AvailableNoOfWheelChairs = 0,
                    r.TicketPrice
                }))
                .OrderBy(d => d.DepartureDate));

            // From and To are stations as the departures list gave them (Index, or Place/Name).
            api.MapPost("miritec/bookTrip", (HttpContext c, JsonObject body) =>
            {
                var route = store.Miritec.Routes.FirstOrDefault(r => r.Id.ToString() == (string)body?["RouteId"]);
                var from = route == null ? -1 : StationIndex(route, body["From"]);
                var to = route == null ? -1 : StationIndex(route, body["To"]);
                var passengers = (int?)body?["NumberOfPassengers"] ?? 0;
                if (from < 0 || to <= from || passengers < 1 || Store.Time((string)body["TimeOfDeparture"]) is not DateTime at)
                {
                    return Results.BadRequest();
                }
                var start = at.AddMinutes(-route.Stations[from].Minutes);
                if (!Departures(route.DepartureTimes, LocalDate(start), 0).Contains(start) || DateTime.UtcNow > start.AddMinutes(-route.OrderDeadlineMinutes)
                    || passengers > route.Seats - Booked(store, route, start))
                {
                    return Results.BadRequest();
                }
                var trip = new MiritecTripRecord
                {
                    Id = Guid.NewGuid(),
                    BookingNumber = "M" + store.NewBookingNumber(),
                    UserId = Store.User(c).Id,
                    Route = route,
                    Start = start,
                    FromIndex = from,
                    ToIndex = to,
                    Passengers = passengers,
                    Comment = (string)body["Comment"]
                };
                store.MiritecTrips.Add(trip);
                return Results.Json(TripJson(trip));
            });

            api.MapGet("miritec/mytrips", (HttpContext c) => store.MiritecTrips
                .Where(t => t.UserId == Store.User(c).Id)
                .OrderByDescending(t => t.Start)
                .Select(TripJson));

            api.MapGet("miritec/trips/{id:guid}/cancel", (HttpContext c, Guid id) =>
            {
                var trip = store.MiritecTrips.FirstOrDefault(t => t.Id == id && t.UserId == Store.User(c).Id);
                if (trip == null)
                {
                    return Results.NotFound();
                }
                if (!CanCancel(trip))
                {
                    return Results.Conflict();
                }
                trip.Cancelled = true;
                return Results.Ok();
            });
        }

        private static object PelvenixDepartureJson(Store store, PelvenixCompanyData company, DateTime departure)
        {
            var left = SeatsLeft(store, company, departure);
            return new
            {
                DepartureDate = departure,
                OrderDeadLine = departure.AddMinutes(-company.OrderDeadlineMinutes),
                AvailableNoOfPassengerSeats = left.Seats,
                AvailableNoOfWheelChairs = left.WheelChairs,
                company.TicketPrice
            };
        }

        private static (int Seats, int WheelChairs) SeatsLeft(Store store, PelvenixCompanyData company, DateTime departure)
        {
            var held = store.PelvenixOrders.Where(o => o.Company == company && o.DepartureTime == departure && o.HoldsSeats).ToList();
            return (company.Seats - held.Sum(o => o.Seats), company.WheelChairs - held.Sum(o => o.WheelChairs));
        }

        private static object ReceiptJson(PelvenixOrderRecord o, string baseUrl) => new
        {
            o.OrderNumber,
            OrderStatus = o.StatusNow,
            DepartureTime = o.DepartureTime,
            CompanyName = o.Company.Name,
            o.Company.Destination,
            NoOfPassengers = o.Seats,
            NoOfPassengersWithWheelchair = o.WheelChairs,
            TotalPrice = (o.Seats + o.WheelChairs) * o.Company.TicketPrice,
            o.PaymentMethod,
            o.OrderedAt,
            QrCodeUrl = $"{baseUrl}/tickets/{o.OrderNumber}.svg"
        };

        /// <summary>
        /// The QR code of the text (with its quiet zone), one square per dark module.
        /// </summary>
        private static string QrSvg(string text)
        {
            var matrix = new QRCodeWriter().encode(text, BarcodeFormat.QR_CODE, 0, 0);
            var svg = new StringBuilder($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"240\" height=\"240\" viewBox=\"0 0 {matrix.Width} {matrix.Height}\" shape-rendering=\"crispEdges\"><rect width=\"{matrix.Width}\" height=\"{matrix.Height}\" fill=\"#fff\"/>");
            for (var y = 0; y < matrix.Height; y++)
            {
                for (var x = 0; x < matrix.Width; x++)
                {
                    if (matrix[x, y])
                    {
                        svg.Append($"<rect x=\"{x}\" y=\"{y}\" width=\"1\" height=\"1\"/>");
                    }
                }
            }
            return svg.Append("</svg>").ToString();
        }

        private static object TripJson(MiritecTripRecord t) => new
        {
            t.Id,
            t.BookingNumber,
            RouteId = t.Route.Id,
            RouteName = t.Route.Name,
            From = t.Route.Stations[t.FromIndex].Name,
            To = t.Route.Stations[t.ToIndex].Name,
            TimeOfDeparture = t.Start.AddMinutes(t.Route.Stations[t.FromIndex].Minutes),
            TimeOfArrival = t.Start.AddMinutes(t.Route.Stations[t.ToIndex].Minutes),
            NumberOfPassengers = t.Passengers,
            t.Comment,
            TotalPrice = t.Passengers * t.Route.TicketPrice,
            IsCancelled = t.Cancelled,
            CanCancel = CanCancel(t)
        };

        private static bool CanCancel(MiritecTripRecord t) => !t.Cancelled && DateTime.UtcNow < t.Start.AddMinutes(-t.Route.OrderDeadlineMinutes);

        private static int Booked(Store store, MiritecRouteData route, DateTime start) => store.MiritecTrips.Where(t => t.Route == route && t.Start == start && !t.Cancelled).Sum(t => t.Passengers);

        private static IEnumerable<MiritecRouteData> Routes(Store store, Guid id)
        {
            var route = store.Miritec.Routes.FirstOrDefault(r => r.Id == id);
            return route != null ? new[] { route } : id == store.Miritec.Company.Id ? store.Miritec.Routes : Enumerable.Empty<MiritecRouteData>();
        }

        private static int StationIndex(MiritecRouteData route, JsonNode station)
        {
            if (station?["Index"] != null)
            {
                var index = (int)station["Index"];
                return index >= 0 && index < route.Stations.Count ? index : -1;
            }
            var name = (string)(station?["Place"] ?? station?["Name"]);
            return route.Stations.FindIndex(s => s.Name == name);
        }

        /// <summary>
        /// The UTC times of a timetable's departures on a local date and the given number of days after it.
        /// </summary>
        private static List<DateTime> Departures(List<string> times, DateTime localDate, int moreDays)
        {
            var result = new List<DateTime>();
            for (var day = 0; day <= moreDays; day++)
            {
                foreach (var time in times)
                {
                    var local = DateTime.SpecifyKind(localDate.AddDays(day) + TimeSpan.Parse(time, CultureInfo.InvariantCulture), DateTimeKind.Local);
                    result.Add(local.ToUniversalTime());
                }
            }
            return result;
        }

        private static DateTime LocalDate(DateTime value) => (value.Kind == DateTimeKind.Unspecified ? value : value.ToLocalTime()).Date;
    }
}
