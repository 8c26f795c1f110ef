using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PropertyChanged;
using selvino.Helpers;
using Shared.Forms;
using Shared.Forms.Models;

namespace SharedForms.Services
{
    /// <summary>
    /// Service class which performs API calls related to prices and trip feedback.
    /// </summary>
    public class PricingService
    {
        /// <summary>
        /// Sends the passenger's rating and comment for a finished trip.
        /// </summary>
        public async Task<bool> RateTrip(string orderId, double rating, string ratingText)
        {
            StringContent content = new StringContent(JsonConvert.SerializeObject(new Ratings { Value = (float)rating, Comment = ratingText }), Encoding.UTF8, "application/json");
            HttpResponseMessage httpResponse = await SharedApp.ApiClient.PostAsync($"orders/{orderId}/rating", content);
            return httpResponse.IsSuccessStatusCode;
        }

        /// <summary>
        /// Gets every company's offer for the trip and the categories they are sorted into.
        /// Both lists are null when the offers could not be fetched.
        /// </summary>
        public async Task<(List<OfferCategory> Categories, List<CompanyOffer> Offers)> GetOffers(PriceRequest priceRequest)
        {
            StringContent content = new StringContent(JsonConvert.SerializeObject(priceRequest), Encoding.UTF8, "application/json");
            var (success, answer) = await ServiceHelper.ReadAndDeserializeContent<JObject>(await SharedApp.ApiClient.PostAsync("pricing/offers", content));

            if (!success)
                return (null, null);

            // The company id comes inside CompanyDetails, which has no field for it.
            var offers = answer["Offers"].Select(o =>
            {
                var offer = o.ToObject<CompanyOffer>();
                offer.CompanyId = (Guid)o["CompanyDetails"]["Id"];
                return offer;
            }).ToList();

            return (answer["Categories"].ToObject<List<OfferCategory>>(), offers);
        }
    }

    /// <summary>
    /// An offer with what placing the order and sorting it into a category need.
    /// </summary>
    public class CompanyOffer : PriceOffer
    {
        public Guid CompanyId { get; set; }
        public string Category { get; set; }
        public bool IsElectricVehicle { get; set; }
        public List<PaymentMethod> PaymentMethods { get; set; }
    }

    /// <summary>
    /// A product category of the offer list; the root page sets the command and the selection.
    /// </summary>
    [AddINotifyPropertyChangedInterface]
    public class OfferCategory
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string BadgeUrl { get; set; }
        public bool IsSelected { get; set; }
        public ICommand CategorySelectedCommand { get; set; }
    }
}
