/*
 * Client-side wrappers for the miritec endpoints: nearby routes, departures for a company,
 * departures by date, booking, the user's trips and cancellation. Every call builds a relative URL
 * and sends it through SharedApp.ApiClient. All calls except cancellation pass the response to
 * ServiceHelper.ReadAndDeserializeContent and return the object only when its success flag is set,
 * otherwise null. No state is kept between calls, so they can be made in any order. The classes
 * after the service hold route, station, booking and map data as plain properties.
 */
using System;
using Shared.Forms;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ZXing;
using Shared.Forms.Models;
using selvino.Helpers;
using System.Globalization;

namespace selvino.Services
{
    class MiritecService
    {
        public static async Task<List<NearbyRoutes>> GetNearbyRoutes(double latitude, double longitude)
        {
            // Both coordinates use the invariant culture so the decimal separator is always a dot;
            // in a comma-decimal locale, 59.5 would otherwise be written as "59,5" inside the
            // query.
            var url = "miritec/nearbyRoutes?latitude=" + latitude.ToString(CultureInfo.InvariantCulture) + "&longitude=" + longitude.ToString(CultureInfo.InvariantCulture);
            var response = await SharedApp.ApiClient.GetAsync(url);
            // The tuple's flag decides the outcome: a failure comes back as null rather than an
            // exception, so callers must check for null.
            var (isSucess, result) = await ServiceHelper.ReadAndDeserializeContent<List<NearbyRoutes>>(response);
            return isSucess ? result : null;
        }


        public static async Task<MiritecDepartures> GetMiritecDepartures(Guid companyId, DateTime dateTimeNow)
        {
            // The time is converted to UTC and written in the round-trip "o" format, which carries
            // the UTC marker, so the server does not depend on the phone's time zone.
            var url = $"miritec/departures?id={companyId}&dateTimeNow={dateTimeNow.ToUniversalTime():o}";
            var response = await SharedApp.ApiClient.GetAsync(url);
            var (isSucess, result) = await ServiceHelper.ReadAndDeserializeContent<MiritecDepartures>(response);
            return isSucess ? result : null;
        }

        public static async Task<List<PelvenixDepartures>> GetMiritecDeparturesByDate(Guid appWhitelistedCompanyId, DateTime departure)
        {
            var url = $"miritec/getdeparturesbydate?companyId={appWhitelistedCompanyId}&date={departure.ToUniversalTime():o}";
            var response = await SharedApp.ApiClient.GetAsync(url);
            var (isSucess, result) = await ServiceHelper.ReadAndDeserializeContent<List<PelvenixDepartures>>(response);
            return isSucess ? result : null;
        }

        public static async Task<MiritecBookingResult> BookOrder(BookMiritecTripModel bookMiritecTripModel)
        {
            var url = "miritec/bookTrip";
            // The whole model, including both stations and the comment, is serialized as a UTF-8
            // JSON body; the reply is read as a MiritecBookingResult.
            var content = new StringContent(JsonConvert.SerializeObject(bookMiritecTripModel), Encoding.UTF8, "application/json");
            var response = await SharedApp.ApiClient.PostAsync(url, content);
            var (isSucess, result) = await ServiceHelper.ReadAndDeserializeContent<MiritecBookingResult>(response);
            return isSucess ? result : null;
        }

        /// <summary>
        /// The user's trips, their departure times in the phone's local time; null on failure.
        /// </summary>
        public static async Task<List<MiritecOrder>> GetMyMiritecOrders()
        {
            var url = "miritec/mytrips";
            var response = await SharedApp.ApiClient.GetAsync(url);
            var (isSucess, result) = await ServiceHelper.ReadAndDeserializeContent<List<MiritecOrder>>(response);
            // ToLocalTime treats values of unspecified kind as UTC, so times that deserialize
            // without an offset are shifted as though the server sent UTC.
            result?.ForEach(o => o.TimeOfDeparture = o.TimeOfDeparture.ToLocalTime());
            return isSucess ? result : null;
        }

        public static async Task<bool> CancelMiritecOrder(Guid Id)
        {
            // Cancellation is a GET on the trip's own path; only the status code is checked and
            // the body is not read, so true means the server answered with success.
            var url = $"miritec/trips/{Id}/cancel";
            var response = await SharedApp.ApiClient.GetAsync(url);
            return response.IsSuccessStatusCode;
        }
    }


    public class NearbyRoutes
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public List<NearbyMiritecStation> Stations { get; set; }
        public List<Coordinate> Route { get; set; }
        public string RouteColor { get; set; }
        public DateTime? LastUpdated { get; set; }
    }
    public class MiritecRouteDepartures
    {
        public Guid RouteId { get; set; }
        public string RouteName { get; set; }
        public List<PelvenixDepartures> Departures { get; set; }

    }

    public class BookMiritecTripModel
    {
        public Guid RouteId { get; set; }
        public string RouteName { get; set; }
        /// <summary>
        /// Serialized as-is into the booking body; unlike the departure queries, nothing here
        /// converts it to UTC first.
        /// </summary>
        public DateTime TimeOfDeparture { get; set; }
        public MiritecStation From { get; set; }
        public MiritecStation To { get; set; }
        public int NumberOfPassengers { get; set; }
        public string Comment { get; set; }
    }

    public class Map
    {
        public string id { get; set; }
        public string Place { get; set; }
        public string Latitude { get; set; }
        public string Longitude { get; set; }
        public bool IsDeparture { get; set; }
        public bool IsEndPoint { get; set; }
        public int Index { get; set; }
    }

    public class NearbyMiritecStation
    {
        public double Lat { get; set; }
        public double Lng { get; set; }
        public string Icon { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public bool IsDeparture { get; set; }
    }

}
