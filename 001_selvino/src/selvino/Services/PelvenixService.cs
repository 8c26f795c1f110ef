using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Shared.Forms;
using Shared.Forms.Models;
using selvino.Helpers;

namespace selvino.Services
{
    /// <summary>
    /// Pelvenix departures, bookings and receipts.
    /// </summary>
    public static class PelvenixService
    {
        /// <summary>
        /// The departure places; null on failure.
        /// </summary>
        public static async Task<IEnumerable<AppWhitelistedCompanies>> GetAppWhitelistedCompanies()
        {
            var response = await SharedApp.ApiClient.GetAsync("pelvenix/companies");
            var (isSucess, result) = await ServiceHelper.ReadAndDeserializeContent<List<AppWhitelistedCompanies>>(response);
            return isSucess ? result : null;
        }

        /// <summary>
        /// The departures on the date, sent in UTC and given in the phone's local time; an empty
        /// list on failure.
        /// </summary>
        public static async Task<IEnumerable<PelvenixDepartures>> GetDepartures(Guid companyId, DateTime date)
        {
            var response = await SharedApp.ApiClient.GetAsync($"pelvenix/departures?companyId={companyId}&date={date.ToUniversalTime():o}");
            var (isSucess, result) = await ServiceHelper.ReadAndDeserializeContent<List<PelvenixDepartures>>(response);
            result?.ForEach(d => { d.DepartureDate = d.DepartureDate.ToLocalTime(); d.OrderDeadLine = d.OrderDeadLine.ToLocalTime(); });
            return isSucess ? result : new List<PelvenixDepartures>();
        }

        /// <summary>
        /// Books seats on a departure; null on failure.
        /// </summary>
        public static async Task<PelvenixBooking> PlaceOrder(Guid companyId, PaymentMethod paymentMethod, int numberOfPassengerSeats, int numberOfWheelchairs, DateTime departureDate, int? paymentCardId)
        {
            var order = new
            {
                CompanyId = companyId,
                PaymentMethod = paymentMethod,
                NumberOfSeats = numberOfPassengerSeats,
                NumberOfWheelchairs = numberOfWheelchairs,
                DepartureDate = departureDate,
                PaymentCardId = paymentCardId
            };
            var content = new StringContent(JsonConvert.SerializeObject(order), Encoding.UTF8, "application/json");
            var response = await SharedApp.ApiClient.PostAsync("pelvenix/orders", content);
            var (isSucess, result) = await ServiceHelper.ReadAndDeserializeContent<PelvenixBooking>(response);
            return isSucess ? result : null;
        }

        /// <summary>
        /// The departure time in the phone's local time; null on failure.
        /// </summary>
        public static async Task<PelvenixReceipt> GetReceipt(string orderNumber)
        {
            var response = await SharedApp.ApiClient.GetAsync($"pelvenix/orders/{orderNumber}/receipt");
            var (isSucess, result) = await ServiceHelper.ReadAndDeserializeContent<PelvenixReceipt>(response);
            if (result != null)
            {
                result.DepartureTime = result.DepartureTime.ToLocalTime();
            }
            return isSucess ? result : null;
        }

        /// <summary>
        /// The user's receipts, their departure times in the phone's local time; an empty list on
        /// failure.
        /// </summary>
        public static async Task<IEnumerable<PelvenixReceipt>> GetReceipts()
        {
            var response = await SharedApp.ApiClient.GetAsync("pelvenix/receipts");
            var (isSucess, result) = await ServiceHelper.ReadAndDeserializeContent<List<PelvenixReceipt>>(response);
            result?.ForEach(r => r.DepartureTime = r.DepartureTime.ToLocalTime());
            return isSucess ? result : new List<PelvenixReceipt>();
        }

        public static async Task<bool> CancelOrder(string orderNumber)
        {
            var response = await SharedApp.ApiClient.PutAsync($"pelvenix/orders/{orderNumber}/cancel", null);
            return response.IsSuccessStatusCode;
        }
    }

    /// <summary>
    /// A departure place (the company that runs it).
    /// </summary>
    public class AppWhitelistedCompanies
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class PelvenixDepartures
    {
        public DateTime DepartureDate { get; set; }
        public DateTime OrderDeadLine { get; set; }
        public int AvailableNoOfPassengerSeats { get; set; }
        public int AvailableNoOfWheelChairs { get; set; }
        public int TicketPrice { get; set; }
    }

    public class PelvenixBooking
    {
        public string OrderNumber { get; set; }
    }

    public class PelvenixReceipt
    {
        public string OrderNumber { get; set; }
        public PelvenixOrderStatus OrderStatus { get; set; }
        public DateTime DepartureTime { get; set; }
        public int NoOfPassengersWithWheelchair { get; set; }
        public string QrCodeUrl { get; set; }
    }

    /// <summary>
    /// An order on the offer page; nothing reads its fields yet.
    /// </summary>
    public class ConfirmPelvenixOrder
    {
    }
}
