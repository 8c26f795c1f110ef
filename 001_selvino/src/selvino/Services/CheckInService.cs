using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using selvino.Helpers;
using Shared.Forms;
using Shared.Forms.Models;
using SharedForms.Events;

namespace selvino.Services
{
    /// <summary>
    /// The rider check-in: fetches the user's active orders and the cars near the user and
    /// publishes them. UpdateCheckin fits JobHelper.Job.Action.
    /// </summary>
    public static class CheckInService
    {
        /// <summary>
        /// Each list is published only when it was fetched; nearby cars also need a known
        /// position. Returns false when either part failed.
        /// </summary>
        public static async Task<bool> UpdateCheckin()
        {
            var (ordersFetched, orders) = await ServiceHelper.ReadAndDeserializeContent<List<OrderUpdate>>(await SharedApp.ApiClient.GetAsync("orders/active"));
            if (ordersFetched)
                SharedApp.EventAggregator.GetEvent<CheckInOrderUpdateReceivedEvent>().Publish(orders);

            var position = await GeoLocatorHelper.GetLastKnownLocationAsync();
            if (position == null)
                return false;

            var (carsFetched, cars) = await ServiceHelper.ReadAndDeserializeContent<List<Car>>(await SharedApp.ApiClient.GetAsync(
                "vehicles/nearby?latitude=" + position.Latitude.ToString(CultureInfo.InvariantCulture) + "&longitude=" + position.Longitude.ToString(CultureInfo.InvariantCulture)));
            if (carsFetched)
                SharedApp.EventAggregator.GetEvent<CheckInNearbyCarsReceivedEvent>().Publish(cars);

            return ordersFetched && carsFetched;
        }
    }
}
