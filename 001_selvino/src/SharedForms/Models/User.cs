using System.Collections.Generic;
using Shared.Forms.Models;
using SharedForms.ViewModels;

namespace SharedForms.Models
{
    /// <summary>
    /// The signed-in user: device client and token (kept in storage), and what the service sent.
    /// </summary>
    public class User
    {
        public DeviceClient DeviceClient { get; set; }
        public AuthToken AccessToken { get; set; }
        public SelvinoUserProfile Profile { get; set; }
        public DriverProfile DriverProfile { get; set; }
        public List<PaymentCards> PaymentCardList { get; set; }
        public List<AddressViewModel> RecentPlaces { get; set; }
        public Business Business { get; set; }
        public bool IsBusinessModeActive { get; set; }
    }
}
