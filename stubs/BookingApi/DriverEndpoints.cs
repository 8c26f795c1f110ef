// Stand-in for the booking API's driver dispatch (dispatcher/v1/driver/): services, slots and vehicles, instructions derived from placed orders, their events, history, position and status.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace BookingApi
{
    public enum DriverStatus
    {
        Unknown, OffDuty, OnBreak, OnDuty
    }

    public class DriverInfo
    {
        public string PhoneNumber { get; set; }
        public string GivenName { get; set; }
        public string Surname { get; set; }
        public bool IsDeveloper { get; set; }
    }

    public class NamedItem
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class SlotData
    {
        public Guid Id { get; set; }
        public string OpeningHoursSummary { get; set; }
        public string MinimumCapacityLabel { get; set; }
    }

    public class DriverServiceData
    {
        public NamedItem Service { get; set; }
        public List<SlotData> Slots { get; set; }
    }

    public class VehicleData
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string MakeAndModel { get; set; }
        public string RegistrationNumber { get; set; }
        public string ModelYear { get; set; }
        public int Passengers { get; set; }
        public string VehicleDescription { get; set; }
    }

    public class DriverData
    {
        public List<DriverInfo> Drivers { get; set; }
        public List<DriverServiceData> Services { get; set; }
        public List<VehicleData> Vehicles { get; set; }
    }

    public class DriverRecord
    {
        public DriverInfo Data { get; set; }
        public DriverServiceData Service { get; set; }
        public SlotData Slot { get; set; }
        public VehicleData Vehicle { get; set; }
        public DriverStatus Current { get; set; } = DriverStatus.OffDuty;
        public DriverStatus Requested { get; set; }
        public DateTime OnDutySince { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Heading { get; set; }
        public DateTime? PositionAt { get; set; }
    }

    public static class DriverEndpoints
    {
        private const int PickUp = 1;
        private const int DropOff = 2;

        public static object VehicleJson(VehicleData v) => new { v.Id, Drivers = (object)null, v.RegistrationNumber, v.Name, v.MakeAndModel, v.ModelYear, v.Passengers };

        /// <summary>
        /// The driver who gets a newly placed order: the one longest on duty with a service chosen, or none.
        /// </summary>
        public static UserRecord DriverOnDuty(Store store) => store.UsersByPhone.Values
            .Where(u => u.Driver?.Vehicle != null && u.Driver.Current == DriverStatus.OnDuty && u.Driver.Requested == DriverStatus.OnDuty)
            .OrderBy(u => u.Driver.OnDutySince)
            .FirstOrDefault();

        public static void Map(RouteGroupBuilder api, Store store)
        {
            var driver = api.MapGroup("dispatcher/v1/driver");
            // Only users listed in Data/driver.json are drivers.
            driver.AddEndpointFilter(async (context, next) => Store.User(context.HttpContext).Driver == null ? Results.NotFound() : await next(context));

            driver.MapGet("services", (HttpContext c) =>
            {
                var others = store.UsersByPhone.Values.Where(u => u.Driver != null && u != Store.User(c)).Select(u => u.Driver).ToList();
                return new
                {
                    Services = store.DriverData.Services.Select(s => new
                    {
                        s.Service,
                        Slots = s.Slots.Select(slot =>
                        {
                            var free = !others.Any(o => o.Slot == slot);
                            return new { slot.Id, IsAvailable = free, IsAvailableLabel = Label(free), slot.OpeningHoursSummary, slot.MinimumCapacityLabel };
                        })
                    }),
                    Vehicles = store.DriverData.Vehicles.Select(v =>
                    {
                        var free = !others.Any(o => o.Vehicle == v);
                        return new { v.Id, IsAvailable = free, IsAvailableLabel = Label(free), v.MakeAndModel, v.RegistrationNumber, v.VehicleDescription };
                    })
                };
            });

            driver.MapGet("services/current", (HttpContext c) =>
            {
                var d = Store.User(c).Driver;
                return d.Vehicle == null ? Results.NotFound() : Results.Json(new { d.Service.Service, Vehicle = new { d.Vehicle.Id, d.Vehicle.MakeAndModel, d.Vehicle.RegistrationNumber }, Slot = new { d.Slot.Id } });
            });

            driver.MapPut("services/current", (HttpContext c, Guid serviceId, Guid vehicleId, Guid slotId) =>
            {
                var user = Store.User(c);
                var service = store.DriverData.Services.FirstOrDefault(s => s.Service.Id == serviceId);
                var slot = service?.Slots.FirstOrDefault(s => s.Id == slotId);
                var vehicle = store.DriverData.Vehicles.FirstOrDefault(v => v.Id == vehicleId);
                if (slot == null || vehicle == null)
                {
                    return Results.BadRequest();
                }
                if (store.UsersByPhone.Values.Any(u => u != user && u.Driver != null && (u.Driver.Slot == slot || u.Driver.Vehicle == vehicle)))
                {
                    return Results.Conflict();
                }
                user.Driver.Service = service;
                user.Driver.Slot = slot;
                user.Driver.Vehicle = vehicle;
                return Results.Ok();
            });

            driver.MapGet("vehicle/current/instructions", (HttpContext c) =>
            {
                var user = Store.User(c);
                var now = DateTime.UtcNow;
                var instructions = new List<(object Json, string Name, DateTime Time, double Lat, double Lng, TimeSpan Delay)>();
                foreach (var order in store.Orders.Where(o => o.Driver == user && !o.IsOver(now) && o.Status(now) != OrderStatuses.PrePayOrder))
                {
                    var status = order.Status(now);
                    if (status != OrderStatuses.PassengerOnBoard)
                    {
                        instructions.Add(Instruction(store, order, PickUp, order.From, order.Pickup, status, now));
                    }
                    instructions.Add(Instruction(store, order, DropOff, order.To ?? order.From, order.Dropoff, status, now));
                }
                var stops = instructions.OrderBy(i => i.Time).ToList();
                var route = new List<(double Lat, double Lng)>();
                if (user.Driver.PositionAt != null)
                {
                    route.Add((user.Driver.Latitude, user.Driver.Longitude));
                }
                route.AddRange(stops.Select(i => (i.Lat, i.Lng)));
                return new
                {
                    Instructions = Groups(stops),
                    Polylines = route.Count > 1 ? new List<string> { Geo.Encode(route) } : new List<string>()
                };
            });

            driver.MapGet("vehicle/current/instructions/history", (HttpContext c, string from, string to) =>
            {
                var user = Store.User(c);
                var now = DateTime.UtcNow;
                var start = Store.Time(from) ?? now.Date;
                var end = Store.Time(to) ?? now;
                var done = new List<(object Json, string Name, DateTime Time, double Lat, double Lng, TimeSpan Delay)>();
                foreach (var order in store.Orders.Where(o => o.Driver == user))
                {
                    foreach (var e in order.Events.Where(e => e.When >= start && e.When <= end))
                    {
                        if (e.Event is OrderEvent.PassengerPickup or OrderEvent.PassengerNoshow)
                        {
                            done.Add(Instruction(store, order, PickUp, order.From, e.When, order.Status(now), now));
                        }
                        else if (e.Event == OrderEvent.PassengerDropoff)
                        {
                            done.Add(Instruction(store, order, DropOff, order.To ?? order.From, e.When, order.Status(now), now));
                        }
                    }
                }
                return new { Instructions = Groups(done.OrderByDescending(i => i.Time).ToList()) };
            });

            driver.MapGet("orders/{id:guid}", (HttpContext c, Guid id) =>
            {
                var order = store.Orders.FirstOrDefault(o => o.Id == id && o.Driver == Store.User(c));
                return order == null ? Results.NotFound() : Results.Json(OrderEndpoints.OrderJson(order, DateTime.UtcNow));
            });

            driver.MapPut("orders/{id:guid}/event", (HttpContext c, Guid id, string when, string @event) =>
            {
                var order = store.Orders.FirstOrDefault(o => o.Id == id && o.Driver == Store.User(c));
                if (order == null)
                {
                    return Results.NotFound();
                }
                if (!Enum.TryParse<OrderEvent>(@event, out var orderEvent) || orderEvent == OrderEvent.Unknown || order.IsOver(DateTime.UtcNow))
                {
                    return Results.BadRequest();
                }
                var at = Store.Time(when) ?? DateTime.UtcNow;
                order.Events.Add((orderEvent, at));
                if (orderEvent == OrderEvent.OrderCanceled)
                {
                    order.CanceledAt = at;
                }
                return Results.Ok();
            });

            driver.MapPut("vehicle/current/position", (HttpContext c, string when, double latitude, double longitude, double heading) =>
            {
                var d = Store.User(c).Driver;
                d.Latitude = latitude;
                d.Longitude = longitude;
                d.Heading = double.IsNaN(heading) ? 0 : heading;
                d.PositionAt = Store.Time(when) ?? DateTime.UtcNow;
                return Results.Ok();
            });

            // On duty applies at once; a break or going off duty waits while the vehicle still has orders.
            driver.MapPut("vehicle/current/status", (HttpContext c, string status) =>
            {
                var user = Store.User(c);
                var d = user.Driver;
                if (!Enum.TryParse<DriverStatus>(status, out var wanted) || wanted == DriverStatus.Unknown || (wanted != DriverStatus.OffDuty && d.Vehicle == null))
                {
                    return Results.BadRequest();
                }
                var now = DateTime.UtcNow;
                if (wanted == DriverStatus.OnDuty || !store.Orders.Any(o => o.Driver == user && !o.IsOver(now)))
                {
                    if (wanted == DriverStatus.OnDuty && d.Current != DriverStatus.OnDuty)
                    {
                        d.OnDutySince = now;
                    }
                    d.Current = wanted;
                    if (wanted == DriverStatus.OffDuty)
                    {
                        d.Service = null;
                        d.Slot = null;
                        d.Vehicle = null;
                    }
                }
                d.Requested = wanted;
                return Results.Json(new { CurrentStatus = d.Current, RequestedStatus = d.Requested });
            });

            driver.MapGet("route", (double fromLatitude, double fromLongitude, double toLatitude, double toLongitude) =>
            {
                var km = Geo.Km(fromLatitude, fromLongitude, toLatitude, toLongitude);
                return new
                {
                    Polyline = Geo.Encode(new[] { (fromLatitude, fromLongitude), (toLatitude, toLongitude) }),
                    Duration = TimeSpan.FromSeconds(Math.Round(km / store.Settings.SpeedKmh * 3600))
                };
            });
        }

        private static string Label(bool isAvailable) => isAvailable ? "Available" : "In use";

        private static (object Json, string Name, DateTime Time, double Lat, double Lng, TimeSpan Delay) Instruction(Store store, OrderRecord order, int action, LegAddress address, DateTime time, OrderStatuses status, DateTime now)
        {
            var passenger = store.UsersByPhone.Values.FirstOrDefault(u => u.Id == order.UserId);
            var name = address.ToString();
            var delay = status != OrderStatuses.Finished && now > time ? TimeSpan.FromSeconds(Math.Round((now - time).TotalSeconds)) : TimeSpan.Zero;
            var json = new
            {
                OrderId = order.Id.ToString(),
                order.BookingNumber,
                Action = action,
                Status = status,
                Address = AddressJson(address),
                Time = time,
                Delay = delay,
                MinutesUtilPickup = (int)Math.Max(0, Math.Round((order.Pickup - now).TotalMinutes)),
                NumberOfPassengers = order.PassengerCount,
                PassengerName = passenger == null ? null : (passenger.Profile.GivenName + " " + passenger.Profile.Surname).Trim(),
                PassengerPhoneNumber = passenger?.Phone,
                MessageToCar = order.MessageToCar
            };
            return (json, name, time, address.Latitude, address.Longitude, delay);
        }

        /// <summary>
        /// Consecutive stops at the same address and time make one group.
        /// </summary>
        private static List<object> Groups(List<(object Json, string Name, DateTime Time, double Lat, double Lng, TimeSpan Delay)> stops)
        {
            var groups = new List<object>();
            for (var i = 0; i < stops.Count;)
            {
                var first = stops[i];
                var members = stops.Skip(i).TakeWhile(s => s.Name == first.Name && s.Time == first.Time).ToList();
                groups.Add(new
                {
                    Address = new { Latitude = first.Lat, Longitude = first.Lng, SuperFriendlyName = first.Name },
                    first.Time,
                    first.Delay,
                    Instructions = members.Select(m => m.Json)
                });
                i += members.Count;
            }
            return groups;
        }

        private static object AddressJson(LegAddress a) => new { a.Latitude, a.Longitude, SuperFriendlyName = a.ToString() };
    }
}
