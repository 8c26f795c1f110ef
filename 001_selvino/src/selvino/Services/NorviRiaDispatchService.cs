/*
 * Static gateway from the driver app to the dispatcher and pricing endpoints, with every request
 * sent through SharedApp.ApiClient and decoded by ServiceHelper.ReadAndDeserializeContent. After
 * decoding, several methods adjust the objects for the UI: slots get a link to their service,
 * instructions get a template tag, and live instructions also get a fresh id and a cancel flag.
 * GetNearbyCoverageAndStations chains the nearby-services query with one zone request per service
 * and merges the answers. The geometry helpers at the end work on such zone data locally: the
 * ray-casting polygon test feeds the connected-zone lookup, which in turn feeds the meeting-point
 * filter.
 */
using Shared.Forms;
using Shared.Forms.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SharedForms.Controls;
using selvino.Helpers;
namespace selvino.Services
{
    internal static class NorviRiaDispatchService
    {
        /// <summary>
        /// Prefix shared by the driver endpoints; the pricing calls further down build their paths
        /// without it.
        /// </summary>
        private const string RoutePrefix = "dispatcher/v1/driver/";

        #region Public:
        internal static async Task<DriverServiceList> GetServicesForDriverAsync()
        {
            var response = await SharedApp.ApiClient.GetAsync($"{RoutePrefix}services");
            var (isSucess, services) = await ServiceHelper.ReadAndDeserializeContent<DriverServiceList>(response);

            if (isSucess)
            {
                // Each slot gets a reference back to the service it belongs to, so code that later
                // holds only a slot can still reach its service.
                foreach (var item in services.Services)
                {
                    foreach (var slot in item.Slots)
                    {
                        slot.ParentService = item.Service;
                    }
                }
                return services;
            }

            return null;
        }

        internal static async Task<SelectedServiceModel> GetCurrentServiceForDriverAsync()
        {
            var response = await SharedApp.ApiClient.GetAsync($"{RoutePrefix}services/current");
            var (isSucess, result) = await ServiceHelper.ReadAndDeserializeContent<SelectedServiceModel>(response);
            return isSucess ? result : null;
        }

        internal static async Task<List<DriverInstructionGroup>> GetInstructionHistoryAsync()
        {
            // The history window runs from midnight UTC of the current day up to now; Date keeps
            // the UTC kind, so both "o" strings end in Z.
            var to = DateTime.UtcNow.ToString("o");
            var from = DateTime.UtcNow.Date.ToString("o");

            var response = await SharedApp.ApiClient.GetAsync(RoutePrefix + "vehicle/current/instructions/history" + "?from=" + from + "&to=" + to);
            var (isSucess, instructions) = await ServiceHelper.ReadAndDeserializeContent<InstructionListClass>(response);

            if (isSucess)
            {
                instructions.Instructions.ForEach(instructionsGroup =>
                {
                    foreach (var instruction in instructionsGroup.Instructions)
                    {
                        instruction.DriverInstructionTemplate = DriverInstructionTemplate.InstructionHistory;
                    }
                });

                return instructions.Instructions;
            }

            // Failure returns an empty list rather than null, so callers can iterate or bind the
            // result without a null check.
            return new List<DriverInstructionGroup>();
        }

        internal static async Task<Guid?> SelectServiceAsync(SelectedServiceModel selectedService)
        {
            // Service, Vehicle and Slot must all be set, because their ids are read here; the PUT
            // itself carries no body.
            var url = $"{RoutePrefix}services/current?serviceId={selectedService.Service.Id}&vehicleId={selectedService.Vehicle.Id}&slotId={selectedService.Slot.Id}";
            var response = await SharedApp.ApiClient.PutAsync(url, null);

            // Success yields the id of the service just selected, failure yields null.
            return !response.IsSuccessStatusCode ? (Guid?)null : selectedService.Service.Id;
        }

        internal static async Task<TripDetails> GetOrderDetailsAsync(Guid OrderId)
        {
            var url = $"{RoutePrefix}orders/{OrderId}";
            var response = await SharedApp.ApiClient.GetAsync(url);
            var (isSucess, order) = await ServiceHelper.ReadAndDeserializeContent<TripDetails>(response);
            return isSucess ? order : null;
        }

        internal static async Task<bool> UpdateOrderAsync(Guid orderId, DateTime when, OrderEvent @event)
        {
            // The invariant culture keeps the date layout the same whatever the phone's locale,
            // and the enum value is interpolated as its name.
            var url = $"{RoutePrefix}orders/{orderId}/event?when={when.ToString(CultureInfo.InvariantCulture)}&event={@event}";
            var response = await SharedApp.ApiClient.PutAsync(url, null);
            return response.IsSuccessStatusCode;
        }

        internal static async Task<DriverInstructionWithPolylines> GetDriverInstructionAsync()
        {
            var response = await SharedApp.ApiClient.GetAsync(RoutePrefix + "vehicle/current/instructions");
            var (isSuccess, instructions) = await ServiceHelper.ReadAndDeserializeContent<DriverInstructionWithPolylines>(response);

            // A successful response with no instruction groups is handled like a failure: both
            // return a new empty object instead of null.
            if (isSuccess && instructions.Instructions.Count > 0)
            {
                instructions.Instructions.ForEach(instructionsGroup =>
                {
                    foreach (var instruction in instructionsGroup.Instructions)
                    {
                        // A new id is generated on every fetch, so the same instruction gets a
                        // different id each time and ids cannot be matched across calls.
                        instruction.Id = Guid.NewGuid(); 
                        instruction.DriverInstructionTemplate = DriverInstructionTemplate.Instruction;
                        // Only instructions whose passenger is not yet on board are marked as
                        // cancellable.
                        instruction.CanBeCancelled = instruction.Status != OrderStatuses.PassengerOnBoard;
                    }
                });

                return instructions;
            }

            return new DriverInstructionWithPolylines();
        }

        internal static async Task<bool> ReportPositionAsync(DateTime when, double latitude, double longitude, double heading)
        {
            // All four numbers use the invariant culture so decimals keep a dot separator in the
            // query string.
            var url = $"{RoutePrefix}vehicle/current/position?when={when.ToString(CultureInfo.InvariantCulture)}&latitude={latitude.ToString(CultureInfo.InvariantCulture)}&longitude={longitude.ToString(CultureInfo.InvariantCulture)}&heading={heading.ToString(CultureInfo.InvariantCulture)}";

            var response = await SharedApp.ApiClient.PutAsync(url, null);
            return response.IsSuccessStatusCode;
        }

        internal static async Task<DriverStatuses> UpdateVehicleStatusAsync(DriverStatus driverStatus)
        {
            var response = await SharedApp.ApiClient.PutAsync(RoutePrefix + "vehicle/current/status" + "?status=" + driverStatus, null);
            var (isSucess, driverStatuses) = await ServiceHelper.ReadAndDeserializeContent<DriverStatuses>(response);
            return isSucess ? driverStatuses : null;
        }

        internal static async Task<DriverRouteWithDuration> GetDriverRouteForStep(double fromLatitude, double fromLongitude, double toLatitude, double toLongitude)
        {
            string url = RoutePrefix + "route" + "?fromLatitude=" + fromLatitude.ToString(CultureInfo.InvariantCulture) +
                "&fromLongitude=" + fromLongitude.ToString(CultureInfo.InvariantCulture) +
                "&toLatitude=" + toLatitude.ToString(CultureInfo.InvariantCulture) +
                "&toLongitude=" + toLongitude.ToString(CultureInfo.InvariantCulture);

            var response = await SharedApp.ApiClient.GetAsync(url);
            var (isSuccess, driverRoute) = await ServiceHelper.ReadAndDeserializeContent<DriverRouteWithDuration>(response);
            return isSuccess ? driverRoute : null;
        }

        /// <summary>
        /// The defaults let callers leave out the location; GetNearbyCoverageAndStations calls this
        /// with no arguments and so uses them.
        /// </summary>
        internal static async Task<ServiceList> GetNearbyServices(double latitude = 0, double longitude = 0, int radius = 5000)
        {
            string url = $"pricing/services?latitude={latitude.ToString(CultureInfo.InvariantCulture)}&longitude={longitude.ToString(CultureInfo.InvariantCulture)}&radius={radius}";
            var response = await SharedApp.ApiClient.GetAsync(url);
            var (isSuccess, services) = await ServiceHelper.ReadAndDeserializeContent<ServiceList>(response);
            return isSuccess ? services : null;
        }

        internal static async Task<NearbyCoverageAndStationsResult> GetNearbyCoverageAndStations()
        {
            var services = await GetNearbyServices();

            if (services == null)
            {
                return null;
            }

            var result = new NearbyCoverageAndStationsResult
            {
                Zones = new List<Zone>(),
                ZoneSets = new List<List<Guid>>()
            };

            // Zones are requested one service at a time, each awaited before the next; a service
            // whose zone request fails is skipped while the others still contribute.
            foreach (var service in services.Services)
            {
                var response = await SharedApp.ApiClient.GetAsync($"pricing/services/{service.Id}/zones");
                var (isSuccess, value) = await ServiceHelper.ReadAndDeserializeContent<NearbyCoverageAndStationsResult>(response);

                if (isSuccess)
                {
                    if (value.Zones != null)
                    {
                        foreach (var zone in value.Zones)
                        {
                            // Meeting-point zones that arrive without a coverage get one built
                            // from their address coordinate by ToSquareCoverageWithRadius; other
                            // zones are left as received.
                            if (zone.IsMeetingPoint)
                            {
                                if (zone.Coverage == null)
                                {
                                    zone.Coverage = zone.Address.LocationCoordinate.ToSquareCoverageWithRadius();
                                }
                            }
                        }

                        // Zones from all services are appended without removing duplicates, so a
                        // zone returned for two services appears twice.
                        result.Zones.AddRange(value.Zones);
                    }

                    if (value.ZoneSets != null)
                    {
                        result.ZoneSets.AddRange(value.ZoneSets);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Process-wide instances created once with empty lists; the properties are get-only, so
        /// the objects cannot be replaced, but any caller can fill or clear their lists.
        /// </summary>
        public static NearbyZones NearbyZones { get; } = new NearbyZones
        {
            Zones = new List<Zone>()
        };

        public static ServiceZoneSets ServiceZoneSets { get; } = new ServiceZoneSets
        {
            ZoneSets = new List<List<Guid>>()
        };

        /// <summary>
        /// Returns false for a null polygon or point, and also for an empty polygon because the
        /// loop never runs; the ring is closed implicitly by pairing the first vertex with the
        /// last.
        /// </summary>
        public static bool IsPointInPolygon(List<Position> polygon, Coordinate testPoint)
        {
            if (polygon == null || testPoint == null)
            {
                return false;
            }

            var result = false;

            //Check if the point is in the polygon
            int j = polygon.Count() - 1;
            for (int i = 0; i < polygon.Count(); i++)
            {
                // The edge from vertex j to vertex i counts only if it straddles the point's
                // latitude, with one end strictly below and the other at or above; this half-open
                // test counts a vertex lying exactly on that latitude once and guarantees the two
                // latitudes differ, so the division below is never by zero.
                if ((polygon[i].Lat < testPoint.Latitude && polygon[j].Lat >= testPoint.Latitude ||
                    polygon[j].Lat < testPoint.Latitude && polygon[i].Lat >= testPoint.Latitude))
                {
                    // Interpolates the longitude where the edge meets the point's latitude and
                    // toggles when that crossing lies west of the point; an odd number of toggles
                    // means inside. Example with the (Lat,Long) square (0,0),(0,1),(1,1),(1,0) and
                    // point (0.5,0.5): edge (1,0)-(0,0) crosses at 0, west of 0.5, so it toggles
                    // to true; edge (0,1)-(1,1) crosses at 1, which is not west; the other two
                    // edges do not straddle, so the result is true.
                    if ((polygon[i].Long + (testPoint.Latitude - polygon[i].Lat) / (polygon[j].Lat - polygon[i].Lat) * (polygon[j].Long - polygon[i].Long) < testPoint.Longitude))
                    {
                        result = !result;
                    }
                }
                j = i;
            }

            return result;
        }

        /// <summary>
        /// For each zone whose coverage polygon contains the coordinate, this gathers its
        /// ConnectedZones and every zone set that lists its id; the containing zone's own id is
        /// included only if one of those lists contains it. Zones without CoveragePositions are
        /// skipped.
        /// </summary>
        public static List<Guid> GetConnectedZoneIds(List<Zone> zones, List<List<Guid>> zoneSets, Coordinate coordinate)
        {
            var zoneIds = new List<Guid>();

            foreach (var zone in zones)
            {
                if (zone.CoveragePositions != null && IsPointInPolygon(zone.CoveragePositions, coordinate))
                {
                    if (zone.ConnectedZones != null)
                    {
                        zoneIds.AddRange(zone.ConnectedZones);
                    }

                    foreach (var zoneSet in zoneSets)
                    {
                        var containsZone = zoneSet.Any(l => l == zone.Id);
                        if (containsZone)
                        {
                            zoneIds.AddRange(zoneSet);
                        }
                    }
                }
            }

            // Distinct removes ids collected more than once from overlapping zones or sets and
            // keeps the order in which they first appeared.
            zoneIds = zoneIds.Distinct().ToList();

            return zoneIds;
        }

        public static List<Zone> GetConnectedMeetingpointZones(List<Zone> zones, List<List<Guid>> zoneSets,
            Coordinate coordinate)
        {
            var connectedZoneIds = GetConnectedZoneIds(zones, zoneSets, coordinate);
            var meetingPointZones = new List<Zone>();

            foreach (var connectedZoneId in connectedZoneIds)
            {
                // Find returns the first zone with that id; ids that match no zone in the list are
                // dropped, and the result follows the order of the connected ids.
                var zone = zones.Find(x => x.Id == connectedZoneId);
                if (zone != null)
                {
                    if (zone.IsMeetingPoint)
                    {
                        meetingPointZones.Add(zone);
                    }
                }
            }

            return meetingPointZones;
        }
        #endregion
    }
}
