using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using selvino.Helpers;
using Shared.Forms;
using Shared.Forms.Models;
using SharedForms.ViewModels;

namespace SharedForms.Services
{
    /// <summary>
    /// Service class which performs API calls related to orders.
    /// </summary>
    public class OrderService
    {
        /// <summary>
        /// Gets one order. Returns null when the order could not be fetched.
        /// </summary>
        public async Task<OrderViewModel> GetOrderDetails(string orderId)
        {
            var (success, order) = await ServiceHelper.ReadAndDeserializeContent<OrderDetails>(await SharedApp.ApiClient.GetAsync($"orders/{orderId}"));

            if (!success)
                return null;

            return new OrderViewModel
            {
                Id = order.Id.ToString(),
                BookingNumber = order.BookingNumber,
                OrderStatus = order.OrderStatus,
                FromAddress = order.FromAddress,
                ToAddress = order.ToAddress,
                PickupTime = order.PickupTime,
                ArrivalTime = order.ArrivalTime,
                CarName = order.CarName,
                CompanyName = order.CompanyName,
                CompanyLogoUrl = order.CompanyLogoUrl,
                Amount = order.Amount,
                CurrencyText = order.CurrencyText,
                PaymentMethod = order.PaymentMethod,
                PaymentStatus = order.PaymentStatus,
                CanCancel = order.CanCancel,
                HasReceipt = order.HasReceipt,
                Rating = order.Rating?.Value ?? 0,
                RatingText = order.Rating?.Comment
            };
        }

        /// <summary>
        /// Places the order for the priced trip with the chosen company and payment. Returns the
        /// new order's id, or null when the order was refused.
        /// </summary>
        public async Task<Guid?> PlaceOrder(PriceRequest priceRequest, Guid companyId, PaymentMethod paymentMethod, int? paymentCardId, string messageToCar, string orderNote)
        {
            var order = new
            {
                priceRequest.PassengerCount,
                priceRequest.BusinessId,
                priceRequest.DiscountCode,
                priceRequest.Legs,
                CompanyId = companyId,
                PaymentMethod = paymentMethod,
                PaymentCardId = paymentCardId,
                MessageToCar = messageToCar,
                OrderNote = orderNote
            };
            StringContent content = new StringContent(JsonConvert.SerializeObject(order), Encoding.UTF8, "application/json");
            var (success, placed) = await ServiceHelper.ReadAndDeserializeContent<OrderDetails>(await SharedApp.ApiClient.PostAsync("orders", content));

            return success ? placed.Id : (Guid?)null;
        }

        public async Task<bool> CancelOrder(string orderId)
        {
            HttpResponseMessage httpResponse = await SharedApp.ApiClient.PutAsync($"orders/{orderId}/cancel", null);
            return httpResponse.IsSuccessStatusCode;
        }

        /// <summary>
        /// Asks the service to e-mail the order's receipt to the user.
        /// </summary>
        public async Task<bool> SendReceipt(string orderId)
        {
            HttpResponseMessage httpResponse = await SharedApp.ApiClient.PostAsync($"orders/{orderId}/receipt/email", null);
            return httpResponse.IsSuccessStatusCode;
        }

        /// <summary>
        /// Gets where the order's car is. Returns null when it could not be fetched.
        /// </summary>
        public async Task<TrackingCallback> GetTracking(string orderId)
        {
            var (success, tracking) = await ServiceHelper.ReadAndDeserializeContent<TrackingCallback>(await SharedApp.ApiClient.GetAsync($"orders/{orderId}/tracking"));
            return success ? tracking : null;
        }
    }
}
