// Stand-in for the booking API's pricing (offers from the legs' distance and each company's tariff), service zones, and rider orders whose status and car move on with time.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace BookingApi
{
    public enum OrderStatuses
    {
        Unassigned = 0,
        OnItsWay = 1,
        Finished = 2,
        Canceled = 3,
        Cancel_Pending = 4,
        Arrived = 5,
        PassengerOnBoard = 6,
        AtDestination = 7,
        Assigned = 8,
        NoShow = 9,
        Finished_NoPayment = 10,
        BookingServiceFailed = 11,
        PrePayOrder = 12,
        DeletedByAdminOrBooking = 13
    }

    public enum OrderEvent
    {
        Unknown, OnItsWay, PassengerPickup, PassengerDropoff, PassengerNoshow, OrderCanceled
    }

    public static class PaymentMethods
    {
        public const int InApp = 2;
        public const int Vipps = 4;
        public const int CompanyBilling = 8;
    }

    /// <summary>
    /// SegmentedOffersAddress, the address of a leg.
    /// </summary>
    public class LegAddress
    {
        public string FriendlyName { get; set; }
        public string StreetName { get; set; }
        public string HouseNumber { get; set; }
        public string HouseLetter { get; set; }
        public string District { get; set; }
        public string ZipCode { get; set; }
        public string City { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }

        public override string ToString() => FriendlyName ?? string.Join(", ", new[] { (StreetName + " " + HouseNumber + HouseLetter).Trim(), (ZipCode + " " + City).Trim() }.Where(s => s.Length > 0));
    }

    public class Leg
    {
        public LegAddress Address { get; set; }
        public DateTime? ArriveAt { get; set; }
        public TimeSpan StopDuration { get; set; }
    }

    /// <summary>
    /// PriceRequest; placing an order sends the same fields plus the chosen company, payment and notes.
    /// </summary>
    public class PriceRequest
    {
        public int PassengerCount { get; set; }
        public Guid? BusinessId { get; set; }
        public string DiscountCode { get; set; }
        public List<Leg> Legs { get; set; }
        public Guid CompanyId { get; set; }
        public int PaymentMethod { get; set; }
        public int? PaymentCardId { get; set; }
        public string MessageToCar { get; set; }
        public string OrderNote { get; set; }
    }

    public class RatingBody
    {
        public float Value { get; set; }
        public string Comment { get; set; }
    }

    public class OrderRecord
    {
        public Guid Id { get; set; }
        public string BookingNumber { get; set; }
        public Guid UserId { get; set; }
        public CompanyData Company { get; set; }
        public LegAddress From { get; set; }
        public LegAddress To { get; set; }
        public double TripKm { get; set; }
        public int PassengerCount { get; set; }
        public DateTime PlacedAt { get; set; }
        public DateTime? RequestedPickup { get; set; }
        public double Amount { get; set; }
        public int PaymentMethod { get; set; }
        public int? PaymentCardId { get; set; }
        public string MessageToCar { get; set; }
        public string OrderNote { get; set; }
        public string CarName { get; set; }
        public (double Lat, double Lng) CarStart { get; set; }
        /// <summary>
        /// Set when a driver was on duty at placement; the driver's events then move the order on.
        /// </summary>
        public UserRecord Driver { get; set; }
        public List<(OrderEvent Event, DateTime When)> Events { get; } = new List<(OrderEvent, DateTime)>();
        public DateTime? PaidAt { get; set; }
        public DateTime? CanceledAt { get; set; }
        public RatingBody Rating { get; set; }

        private Settings s;

        public OrderRecord(Settings settings)
        {
            s = settings;
        }

        /// <summary>
        /// The simulated timeline starts at placement, or at payment for a Vipps order.
        /// </summary>
        private DateTime? Start => PaymentMethod == PaymentMethods.Vipps ? PaidAt : PlacedAt;

        public DateTime Pickup
        {
            get
            {
                var soonest = (Start ?? DateTime.UtcNow).AddSeconds(s.AssignSeconds + s.DriveToPickupSeconds);
                var pickup = RequestedPickup > soonest ? RequestedPickup.Value : soonest;
                var pickedUp = Events.LastOrDefault(e => e.Event == OrderEvent.PassengerPickup);
                return pickedUp.Event == OrderEvent.PassengerPickup ? pickedUp.When : pickup;
            }
        }

        public DateTime Dropoff
        {
            get
            {
                var droppedOff = Events.LastOrDefault(e => e.Event == OrderEvent.PassengerDropoff);
                return droppedOff.Event == OrderEvent.PassengerDropoff ? droppedOff.When : Pickup.AddSeconds(s.WaitAtPickupSeconds + TripKm * s.TripSecondsPerKm);
            }
        }

        public OrderStatuses Status(DateTime now)
        {
            if (CanceledAt != null)
            {
                return OrderStatuses.Canceled;
            }
            if (Start == null)
            {
                return OrderStatuses.PrePayOrder;
            }
            if (Driver != null)
            {
                switch (Events.Count == 0 ? OrderEvent.Unknown : Events[Events.Count - 1].Event)
                {
                    case OrderEvent.OnItsWay: return OrderStatuses.OnItsWay;
                    case OrderEvent.PassengerPickup: return OrderStatuses.PassengerOnBoard;
                    case OrderEvent.PassengerDropoff: return OrderStatuses.Finished;
                    case OrderEvent.PassengerNoshow: return OrderStatuses.NoShow;
                    default: return OrderStatuses.Assigned;
                }
            }
            var pickup = Pickup;
            if (now < Start.Value.AddSeconds(s.AssignSeconds)) return OrderStatuses.Unassigned;
            if (now < pickup.AddSeconds(-s.DriveToPickupSeconds)) return OrderStatuses.Assigned;
            if (now < pickup) return OrderStatuses.OnItsWay;
            if (now < pickup.AddSeconds(s.WaitAtPickupSeconds)) return OrderStatuses.Arrived;
            if (now < Dropoff) return OrderStatuses.PassengerOnBoard;
            return OrderStatuses.Finished;
        }

        public bool IsOver(DateTime now) => Status(now) is OrderStatuses.Finished or OrderStatuses.Canceled or OrderStatuses.NoShow;

        public bool CanCancel(DateTime now) => Status(now) is OrderStatuses.PrePayOrder or OrderStatuses.Unassigned or OrderStatuses.Assigned or OrderStatuses.OnItsWay;

        public bool HasReceipt(DateTime now) => Status(now) == OrderStatuses.Finished && Amount > 0;

        public int PaymentStatus(DateTime now)
        {
            if (PaymentMethod == PaymentMethods.Vipps && PaidAt != null)
            {
                return CanceledAt != null ? 2 : 1;
            }
            return PaymentMethod == PaymentMethods.InApp && Status(now) == OrderStatuses.Finished ? 1 : 0;
        }

        /// <summary>
        /// The car: parked until it sets off, then on the straight line to the pickup, then to the destination.
        /// A driver's car is where the driver last reported it.
        /// </summary>
        public (double Lat, double Lng, double Heading) Car(DateTime now)
        {
            if (Driver?.Driver?.PositionAt != null)
            {
                var d = Driver.Driver;
                return (d.Latitude, d.Longitude, d.Heading);
            }
            var pickup = Pickup;
            var status = Status(now);
            if (status is OrderStatuses.Unassigned or OrderStatuses.Assigned or OrderStatuses.PrePayOrder or OrderStatuses.OnItsWay or OrderStatuses.Canceled)
            {
                var f = (now - pickup.AddSeconds(-s.DriveToPickupSeconds)).TotalSeconds / s.DriveToPickupSeconds;
                var p = Geo.Between(CarStart.Lat, CarStart.Lng, From.Latitude, From.Longitude, f);
                return (p.Lat, p.Lng, Geo.Heading(CarStart.Lat, CarStart.Lng, From.Latitude, From.Longitude));
            }
            if (To == null || status == OrderStatuses.Arrived || status == OrderStatuses.NoShow)
            {
                return (From.Latitude, From.Longitude, Geo.Heading(CarStart.Lat, CarStart.Lng, From.Latitude, From.Longitude));
            }
            var start = pickup.AddSeconds(s.WaitAtPickupSeconds);
            var g = (now - start).TotalSeconds / Math.Max(1, (Dropoff - start).TotalSeconds);
            var q = Geo.Between(From.Latitude, From.Longitude, To.Latitude, To.Longitude, g);
            return (q.Lat, q.Lng, Geo.Heading(From.Latitude, From.Longitude, To.Latitude, To.Longitude));
        }
    }

    public static class OrderEndpoints
    {
        public static void Map(RouteGroupBuilder api, Store store)
        {
            api.MapPost("pricing/offers", (HttpContext c, PriceRequest request) =>
            {
                if (request?.Legs == null || request.Legs.Count == 0 || request.Legs.Any(l => l.Address == null))
                {
                    return Results.BadRequest();
                }
                var now = DateTime.UtcNow;
                return Results.Json(new
                {
                    Categories = store.Pricing.Categories,
                    Offers = store.Pricing.Companies.Select(company => OfferJson(store, company, request, IsBusinessRequest(store, c, request), now))
                });
            });

            api.MapPost("orders", (HttpContext c, PriceRequest request) =>
            {
                var user = Store.User(c);
                var company = store.Pricing.Companies.FirstOrDefault(x => x.Id == request?.CompanyId);
                if (company == null || request.Legs == null || request.Legs.Count == 0 || request.Legs.Any(l => l.Address == null)
                    || !company.CanOrderInApp || request.PassengerCount > company.MaxPassengers || !company.PaymentMethods.Contains(request.PaymentMethod)
                    || (request.PaymentMethod == PaymentMethods.InApp && !user.Cards.Any(x => x.Id == request.PaymentCardId))
                    || (request.PaymentMethod == PaymentMethods.CompanyBilling && !IsBusinessRequest(store, c, request)))
                {
                    return Results.BadRequest();
                }
                var price = Price(store, company, request);
                var order = new OrderRecord(store.Settings)
                {
                    Id = Guid.NewGuid(),
                    BookingNumber = store.NewBookingNumber(),
                    UserId = user.Id,
                    Company = company,
                    From = request.Legs[0].Address,
                    To = request.Legs.Count > 1 ? request.Legs[request.Legs.Count - 1].Address : null,
                    TripKm = price.Km,
                    PassengerCount = Math.Max(1, request.PassengerCount),
                    PlacedAt = DateTime.UtcNow,
                    RequestedPickup = request.Legs[0].ArriveAt?.ToUniversalTime(),
                    Amount = price.Total,
                    PaymentMethod = request.PaymentMethod,
                    PaymentCardId = request.PaymentCardId,
                    MessageToCar = request.MessageToCar,
                    OrderNote = request.OrderNote,
                    Driver = DriverEndpoints.DriverOnDuty(store)
                };
                var hash = Math.Abs(order.Id.GetHashCode());
                order.CarName = order.Driver?.Driver.Vehicle?.Name ?? (company.Cars.Count > 0 ? company.Cars[hash % company.Cars.Count] : company.Name);
                order.CarStart = Geo.Offset(order.From.Latitude, order.From.Longitude, store.Settings.CarStartKm, hash % 360);
                store.Orders.Add(order);
                return Results.Json(OrderJson(order, DateTime.UtcNow));
            });

            api.MapGet("orders/{id:guid}", (HttpContext c, Guid id) =>
            {
                var order = Find(store, c, id);
                return order == null ? Results.NotFound() : Results.Json(OrderJson(order, DateTime.UtcNow));
            });

            api.MapGet("orders/historyList", (HttpContext c) =>
            {
                var now = DateTime.UtcNow;
                var user = Store.User(c);
                return store.Orders.Where(o => o.UserId == user.Id).OrderByDescending(o => o.PlacedAt).Select(o => OrderJson(o, now));
            });

            // The user's orders still going on, and those over within the last minutes (for the rating).
            api.MapGet("orders/active", (HttpContext c) =>
            {
                var now = DateTime.UtcNow;
                var user = Store.User(c);
                return store.Orders
                    .Where(o => o.UserId == user.Id && (!o.IsOver(now) || (o.CanceledAt ?? o.Dropoff) > now.AddMinutes(-store.Settings.RecentlyFinishedMinutes)))
                    .Select(o => new
                    {
                        o.Id,
                        o.BookingNumber,
                        OrderStatus = o.Status(now).ToString(),
                        EstimatedPickup = o.Pickup,
                        EstimatedDropoff = o.Dropoff,
                        OrderCancellationDeadline = o.Pickup > now ? o.Pickup - now : TimeSpan.Zero,
                        PaymentStatus = o.PaymentStatus(now),
                        o.Rating,
                        CarTracking = new { WaitingTime = o.Pickup > now ? o.Pickup - now : TimeSpan.Zero },
                        CanCancel = o.CanCancel(now),
                        HasReceipt = o.HasReceipt(now)
                    });
            });

            api.MapPut("orders/{id:guid}/cancel", (HttpContext c, Guid id) =>
            {
                var order = Find(store, c, id);
                if (order == null)
                {
                    return Results.NotFound();
                }
                if (!order.CanCancel(DateTime.UtcNow))
                {
                    return Results.Conflict();
                }
                order.CanceledAt = DateTime.UtcNow;
                return Results.Ok();
            });

            api.MapPost("orders/{id:guid}/receipt/email", (HttpContext c, Guid id) =>
            {
                var order = Find(store, c, id);
                var email = Store.User(c).Profile.Email;
                if (order == null)
                {
                    return Results.NotFound();
                }
                if (!order.HasReceipt(DateTime.UtcNow) || string.IsNullOrEmpty(email))
                {
                    return Results.BadRequest();
                }
                // The receipt is only written to the server console here, and no e-mail is sent,
                // although the route and the 200 reply stand for e-mailing it to the user's
                // address.
                Console.WriteLine($"Receipt for order {order.BookingNumber} ({order.Amount} {order.Company.Currency}) e-mailed to {email}");
                return Results.Ok();
            });

            api.MapPost("orders/{id:guid}/rating", (HttpContext c, Guid id, RatingBody rating) =>
            {
                var order = Find(store, c, id);
                if (order == null)
                {
                    return Results.NotFound();
                }
                if (rating == null || rating.Value < 0 || rating.Value > 5 || order.Status(DateTime.UtcNow) != OrderStatuses.Finished)
                {
                    return Results.BadRequest();
                }
                order.Rating = rating;
                return Results.Ok();
            });

            api.MapGet("orders/{id:guid}/tracking", (HttpContext c, Guid id) =>
            {
                var order = Find(store, c, id);
                if (order == null)
                {
                    return Results.NotFound();
                }
                var car = order.Car(DateTime.UtcNow);
                return Results.Json(new { car.Lat, car.Lng, car.Heading });
            });

            // Each company's cars circle slowly around the asking position; drivers on duty show where they reported.
            api.MapGet("vehicles/nearby", (double latitude, double longitude) =>
            {
                var now = DateTime.UtcNow;
                var cars = new List<object>();
                var turn = now.TimeOfDay.TotalSeconds / 600 * 360;
                var i = 0;
                foreach (var company in store.Pricing.Companies)
                {
                    foreach (var name in company.Cars)
                    {
                        var km = 0.4 + (i % 4) * 0.35;
                        var bearing = (i * 83 + turn) % 360;
                        var p = Geo.Offset(latitude, longitude, km, bearing);
                        cars.Add(CarJson(name, p.Lat, p.Lng, (bearing + 90) % 360, km));
                        i++;
                    }
                }
                foreach (var user in store.UsersByPhone.Values.Where(u => u.Driver?.PositionAt != null && u.Driver.Current == DriverStatus.OnDuty))
                {
                    var d = user.Driver;
                    var km = Geo.Km(latitude, longitude, d.Latitude, d.Longitude);
                    if (km < 10)
                    {
                        cars.Add(CarJson(d.Vehicle?.Name ?? d.Data.GivenName, d.Latitude, d.Longitude, d.Heading, km));
                    }
                }
                return cars;
            });

            // Latitude 0, longitude 0 (what the app sends) means no position: every service.
            api.MapGet("pricing/services", (double latitude, double longitude, double radius) =>
            {
                var services = store.Zones.Services.Where(s => (latitude == 0 && longitude == 0) || s.Zones.Any(z => ZoneKm(z, latitude, longitude) * 1000 <= radius));
                return new { Services = services.Select(s => new { s.Id, s.Name }) };
            });

            api.MapGet("pricing/services/{id:guid}/zones", (Guid id) =>
            {
                var service = store.Zones.Services.FirstOrDefault(s => s.Id == id);
                return service == null ? Results.NotFound() : Results.Json(new { service.Zones, service.ZoneSets });
            });
        }

        public static object OrderJson(OrderRecord o, DateTime now) => new
        {
            o.Id,
            o.BookingNumber,
            OrderStatus = o.Status(now).ToString(),
            FromAddress = o.From.ToString(),
            ToAddress = o.To?.ToString(),
            PickupTime = o.Pickup,
            ArrivalTime = o.To == null ? (DateTime?)null : o.Dropoff,
            o.CarName,
            CompanyName = o.Company.Name,
            CompanyLogoUrl = o.Company.LogoUrl,
            o.Amount,
            CurrencyText = o.Company.Currency,
            o.PaymentMethod,
            PaymentStatus = o.PaymentStatus(now),
            CanCancel = o.CanCancel(now),
            HasReceipt = o.HasReceipt(now),
            o.Rating
        };

        /// <summary>
        /// Straight-line kilometres over the legs; total = start fee + per km + per minute at the assumed speed, less any campaign discount.
        /// </summary>
        public static (double Km, double Minutes, double Amount, CampaignData Campaign, double Total) Price(Store store, CompanyData company, PriceRequest request)
        {
            double km = 0;
            for (var i = 1; i < request.Legs.Count; i++)
            {
                km += Geo.Km(request.Legs[i - 1].Address.Latitude, request.Legs[i - 1].Address.Longitude, request.Legs[i].Address.Latitude, request.Legs[i].Address.Longitude);
            }
            var minutes = km / store.Settings.SpeedKmh * 60 + request.Legs.Sum(l => l.StopDuration.TotalMinutes);
            var amount = Math.Round(company.StartFee + company.PerKm * km + company.PerMinute * minutes);
            var campaign = company.CanAddCampaignCode && !string.IsNullOrWhiteSpace(request.DiscountCode)
                ? store.Pricing.Campaigns.FirstOrDefault(x => string.Equals(x.Code, request.DiscountCode.Trim(), StringComparison.OrdinalIgnoreCase))
                : null;
            var total = campaign == null ? amount : campaign.DiscountType == 0 ? amount - amount * campaign.Discount / 100 : Math.Max(0, amount - campaign.Discount);
            return (km, minutes, amount, campaign, Math.Round(total, 2));
        }

        /// <summary>
        /// A request made for a business the user belongs to; company billing is only for these.
        /// </summary>
        private static bool IsBusinessRequest(Store store, HttpContext c, PriceRequest request) => store.Businesses.Any(b => b.Id == request.BusinessId && b.PhoneNumbers.Contains(Store.User(c).Phone));

        private static object OfferJson(Store store, CompanyData company, PriceRequest request, bool isBusinessRequest, DateTime now)
        {
            var price = Price(store, company, request);
            var soonest = now.AddSeconds(store.Settings.AssignSeconds + store.Settings.DriveToPickupSeconds);
            var asked = request.Legs[0].ArriveAt?.ToUniversalTime();
            var pickup = asked > soonest ? asked.Value : soonest;
            var messages = new List<string>();
            if (request.PassengerCount > company.MaxPassengers)
            {
                messages.Add($"{company.Name} takes at most {company.MaxPassengers} passengers.");
            }
            if (!string.IsNullOrWhiteSpace(request.DiscountCode) && price.Campaign == null)
            {
                messages.Add($"The code {request.DiscountCode} gives no discount with {company.Name}.");
            }
            return new
            {
                CompanyDetails = new
                {
                    company.Id,
                    company.Name,
                    company.LogoUrl,
                    company.Rating,
                    CanOrderInApp = company.CanOrderInApp && request.PassengerCount <= company.MaxPassengers,
                    company.CanAddCampaignCode,
                    company.CanAddMessageToCar
                },
                price.Amount,
                Discount = price.Campaign?.Discount ?? 0,
                DiscountType = price.Campaign?.DiscountType ?? 0,
                company.TaxPercentage,
                Currency = company.Currency,
                Messages = messages,
                company.Category,
                company.IsElectricVehicle,
                PaymentMethods = company.PaymentMethods.Where(m => isBusinessRequest || m != PaymentMethods.CompanyBilling),
                EstimatedPickup = pickup,
                EstimatedArrival = request.Legs.Count > 1 ? pickup.AddSeconds(store.Settings.WaitAtPickupSeconds + price.Km * store.Settings.TripSecondsPerKm) : (DateTime?)null
            };
        }

        private static object CarJson(string name, double lat, double lng, double heading, double km) => new
        {
            Coordinate = new { Lat = lat, Lng = lng, Heading = heading },
            Name = name,
            WaitingTime = Math.Round(km / 30 * 3600)
        };

        private static double ZoneKm(System.Text.Json.Nodes.JsonObject zone, double lat, double lng)
        {
            var location = ((string)zone["Address"]?["Location"] ?? "").Split(',');
            if (location.Length < 2)
            {
                return double.MaxValue;
            }
            return Geo.Km(lat, lng, double.Parse(location[0], System.Globalization.CultureInfo.InvariantCulture), double.Parse(location[1], System.Globalization.CultureInfo.InvariantCulture));
        }

        private static OrderRecord Find(Store store, HttpContext c, Guid id)
        {
            var user = Store.User(c);
            return store.Orders.FirstOrDefault(o => o.Id == id && o.UserId == user.Id);
        }
    }
}
