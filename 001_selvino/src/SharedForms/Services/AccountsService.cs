/*
 * Wraps the account-related REST calls of the shared app, all sent through SharedApp.ApiClient.
 * Most methods send one request and either return IsSuccessStatusCode or return the body
 * deserialized by ServiceHelper.ReadAndDeserializeContent, with null when its success flag is
 * false. Several methods also write their result into the shared SharedApp.User: Profile,
 * DriverProfile, PaymentCardList, RecentPlaces and Business. GetUserPaymentCards,
 * GetRecentAddresses and GetMyBusiness write to SharedApp.User without a null check, so a user
 * must already be loaded before they run. Login is the entry point that loads a profile after a
 * successful sign-in, and profile changes are announced through UpdateUserEvent.
 */
using selvino.Helpers;
using Newtonsoft.Json;
using SharedForms.Events;
using SharedForms.Helpers;
using SharedForms.Models;
using SharedForms.ViewModels;
using Shared.Forms;
using Shared.Forms.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace SharedForms.Services
{
    /// <summary>
    /// Service class which performs API calls related to Accounts.
    /// </summary>
    public class AccountsService
    {
        /// <summary>
        /// Updates the push token.
        /// </summary>
        /// <returns><c>true</c>, if push token was updateded, <c>false</c> otherwise.</returns>
        /// <param name="token">Token.</param>
        public async Task<bool> UpdatePushToken(string token)
        {
            // The provider is fixed to PushProvider.FIREBASE, and the token is placed into the
            // query string as given. The request has no body, and any status from 200 to 299
            // counts as success.
            HttpResponseMessage httpResponse = await SharedApp.ApiClient.PutAsync($"accounts/users/me/pushConfiguration?pushProvider={PushProvider.FIREBASE}&pushIdentityName={token}", null);

            return httpResponse.IsSuccessStatusCode;
        }

        /// <summary>
        /// Sends the sms code.
        /// </summary>
        /// <returns>The sms code.</returns>
        /// <param name="phoneNumber">Phone number.</param>
        internal async Task<bool> SendSmsCode(string phoneNumber)
        {
            // The request format for the SMS code belongs to the API client; this method only
            // reports whether the response status was a success.
            HttpResponseMessage httpResponse = await SharedApp.ApiClient.RequestSmsCode(phoneNumber);
            return httpResponse.IsSuccessStatusCode;
        }

        /// <summary>
        /// Login the specified phoneNumber and smsCode.
        /// </summary>
        /// <returns>The login.</returns>
        /// <param name="phoneNumber">Phone number.</param>
        /// <param name="smsCode">Sms code.</param>
        internal async Task<bool> Login(string phoneNumber, string smsCode)
        {
            // The profile is loaded only after the login response is a success, so the profile
            // request runs with whatever session the client holds after Login.
            HttpResponseMessage httpResponse = await SharedApp.ApiClient.Login(phoneNumber, smsCode);

            if (httpResponse.IsSuccessStatusCode)
            {
                // The app name picks the profile endpoint. Only an exact match with this one app
                // name string loads the driver profile; every other app name loads the user
                // profile.
                if (SharedApp.AppName == "no.melmetia.norviriadriver")
                {
                    await GetDriverProfile();
                }
                else
                {
                    await GetSelvinoUserProfile();
                }
            }

            // The result reflects only the login response. If the profile fetch fails, Login still
            // returns true, and the fetched profile itself is discarded here.
            return httpResponse.IsSuccessStatusCode;
        }

        /// <summary>
        /// Deletes the payment option.
        /// </summary>
        /// <returns>The payment option.</returns>
        /// <param name="cardId">Card identifier.</param>
        internal async Task<bool> DeletePaymentOption(int cardId)
        {
            // The card is chosen by its id in the query string. No local card list is changed, so
            // a caller that shows cards has to refresh them itself.
            HttpResponseMessage httpResponseMessage = await SharedApp.ApiClient.DeleteAsync($"account/payment?id={cardId}");

            return httpResponseMessage.IsSuccessStatusCode;
        }

        /// <summary>
        /// Savs the payment option name.
        /// </summary>
        /// <returns>The payment option name.</returns>
        /// <param name="cardId">Card identifier.</param>
        /// <param name="cardName">Card name.</param>
        internal async Task<bool> SavePaymentOptionName(int cardId, string cardName)
        {
            // The card name is URL encoded, so characters such as '&' or spaces stay part of it.
            HttpResponseMessage httpResponse = await SharedApp.ApiClient.PutAsync("account/payment?id=" + cardId + "&newName=" + Uri.EscapeDataString(cardName), null);
            // The new name is not written into SharedApp.User.PaymentCardList; only the status of
            // the response is returned.
            return httpResponse.IsSuccessStatusCode;
        }

		/// <summary>
		/// Gets my profile async.
		/// </summary>
		/// <returns>The my profile async.</returns>
		internal async Task<SelvinoUserProfile> GetSelvinoUserProfile()
        {
            // With no user in memory, the stored authentication is loaded first. If storage also
            // has none, the method returns null without sending any request.
            if (SharedApp.User == null)
            {
                SharedApp.User = await SharedApp.StorageService.GetUserAuthFromStorage();
                if (SharedApp.User == null)
                    return null;
            }

            // The "me" endpoint relies on the session held by the API client instead of an
            // explicit user id.
            HttpResponseMessage httpResponse = await SharedApp.ApiClient.GetAsync("accounts/users/me");
            var (success, selvinoUserProfile) = await ServiceHelper.ReadAndDeserializeContent<SelvinoUserProfile>(httpResponse);

            if (success)
            {
                // The profile is assigned before the event is published, so subscribers to
                // UpdateUserEvent already see the new profile.
                SharedApp.User.Profile = selvinoUserProfile;
                // The developer flag is stored as a string from bool.ToString, which is either
                // "True" or "False", under the IsDeveloperPreference key.
                if (SharedApp.User.Profile.IsDeveloper)
                {
                    await SharedApp.StorageService.SaveValueAsStringAsync("IsDeveloperPreference", true.ToString());
                }
                else
                {
                    await SharedApp.StorageService.SaveValueAsStringAsync("IsDeveloperPreference", false.ToString());
                }
                SharedApp.EventAggregator.GetEvent<UpdateUserEvent>().Publish();
                return selvinoUserProfile;
            }
            return null;
        }

        /// <summary>
        /// Gets my profile async.
        /// </summary>
        /// <returns>The my profile async.</returns>
        internal async Task<DriverProfile> GetDriverProfile()
        {
            // Unlike GetSelvinoUserProfile, this method does not load a user from storage when
            // SharedApp.User is null.
            HttpResponseMessage httpResponse = await SharedApp.ApiClient.GetAsync("driver/profile");
            var (success, driverprofile) = await ServiceHelper.ReadAndDeserializeContent<DriverProfile>(httpResponse);

            if (success)
            {
                // Without a loaded user the profile is still returned, but it is not stored and
                // the preference is not written.
                if (SharedApp.User != null)
                {
                    SharedApp.User.DriverProfile = driverprofile;
                    // The stored preference here is always "True" and does not depend on any field
                    // of the driver profile.
                    await SharedApp.StorageService.SaveValueAsStringAsync("IsDeveloperPreference", true.ToString());
                }
                return driverprofile;
            }
            return null;
        }

        internal async Task<List<PaymentCards>> GetUserPaymentCards()
        {
            // When payments are disabled in the app configuration, no request is sent and the
            // result is null, the same value a failed request gives.
            if (SharedApp.AppConfiguration.IsPaymentEnabled)
            {
                HttpResponseMessage httpResponse = await SharedApp.ApiClient.GetAsync("account/payment");
                var (success, paymentCardList) = await ServiceHelper.ReadAndDeserializeContent<List<PaymentCards>>(httpResponse);

                if (success)
                {
                    // Every card the server returns has IsDefault cleared, so after this call no
                    // card in the list is marked as the default.
                    foreach (PaymentCards paymentCards in paymentCardList)
                    {
                        paymentCards.IsDefault = false;
                    }

                    // The shared user's card list is replaced as a whole by the new list, not
                    // merged with the old one.
                    SharedApp.User.PaymentCardList = paymentCardList;

                    return paymentCardList;
                }
            }
            return null;
        }

        #region PaymentOptions
        /// <summary>
        /// Sets the chosen payment card as default.
        /// </summary>
        /// <returns>The payment card as default.</returns>
        /// <param name="cardId">Card identifier.</param>
        internal async Task<bool> SetPaymentCardAsDefault(int cardId)
        {
            // Setting the default is sent as a GET request on the payment path, with the card id
            // in the query.
            HttpResponseMessage httpResponse = await SharedApp.ApiClient.GetAsync($"payment/setDefault?id={cardId}");
            return httpResponse.IsSuccessStatusCode;
        }

        #endregion

		/// <summary>
		/// Saves my profile.
		/// </summary>
		/// <returns><c>true</c>, if the profile was saved, <c>false</c> otherwise.</returns>
		/// <param name="selvinoUserProfile">Selvino user Profile model.</param>
		internal async Task<bool> SaveMyProfile(SelvinoUserProfile selvinoUserProfile)
		{
			// The profile is first copied into SelvinoUserUpdate, so only the fields of that model
			// are sent as UTF-8 JSON.
			StringContent stringContent = new StringContent(JsonConvert.SerializeObject(SelvinoUserProfileToUpdateModel(selvinoUserProfile)), Encoding.UTF8, "application/json");
			HttpResponseMessage httpResponse = await SharedApp.ApiClient.PutAsync("accounts/users/me", stringContent);

            // Only UpdateUserEvent is published on success. SharedApp.User.Profile is not changed
            // by this method.
            if (httpResponse.IsSuccessStatusCode)
            {
                SharedApp.EventAggregator.GetEvent<UpdateUserEvent>().Publish();
                return true;
            }

            return false;
		}

        /// <summary>
        /// Uploads the avatar.
        /// </summary>
        /// <returns>The avatar.</returns>
        /// <param name="avatarData">Image data of the avatar to upload.</param>
        internal async Task<bool> UploadAvatar(byte[] avatarData)
        {
            // A null image gives false without any request. An empty array is still uploaded.
            if (avatarData == null)
                return false;

            using MultipartFormDataContent content = new MultipartFormDataContent();
            using StreamContent streamContent = new StreamContent(new MemoryStream(avatarData));

            // The image is added as the only part of the multipart body. Both the content objects
            // are disposed when the method returns, after the response has arrived.
            content.Add(streamContent);
            HttpResponseMessage httpResponse = await SharedApp.ApiClient.PostAsync($"accounts/users/me/profilePicture", content);
            return httpResponse.IsSuccessStatusCode;
        }

        internal async Task<Result<DeviceClient, HttpResponseMessage>> CreateDevice()
        {
            // The Result from the API client is passed on unchanged, with no handling of its own.
            return await SharedApp.ApiClient.CreateDeviceAsync();
        }

        /// <summary>
        /// Gets the recent addresses.
        /// </summary>
        /// <returns>The recent addresses.</returns>
        internal async Task<bool> GetRecentAddresses()
        {
            HttpResponseMessage httpResponse = await SharedApp.ApiClient.GetAsync("me/allLatestAddresses");
            // The result is reported as a bool. On success the converted addresses are stored on
            // the shared user instead of being returned.
            var (success, recentAddressModels) = await ServiceHelper.ReadAndDeserializeContent<IEnumerable<RecentAddressModel>>(httpResponse);

            if (success)
            {
                // The stored list holds deduplicated view models, not the raw server models.
                SharedApp.User.RecentPlaces = GetAddressFromRecentAddressesModel(recentAddressModels);

                return true;
            }
            return false;
        }

        /// <summary>
        /// Gets the order history, its pickup times in the phone's local time.
        /// </summary>
        /// <returns>The order history.</returns>
        internal async Task<List<SelvinoOrder>> GetOrderHistory()
        {
            HttpResponseMessage httpResponse = await SharedApp.ApiClient.GetAsync("orders/historyList");
            var (success, orderHistory) = await ServiceHelper.ReadAndDeserializeContent<List<SelvinoOrder>>(httpResponse);
            // Pickup times are converted before the success check, and the null-conditional call
            // skips a null list. By DateTime.ToLocalTime, a UTC time of 12:00 becomes 14:00 on a
            // phone two hours ahead of UTC, and a value of unspecified kind is treated as UTC.
            orderHistory?.ForEach(o => o.PickupTime = o.PickupTime.ToLocalTime());

            if (success)
                return orderHistory;
            return null;
        }

        /// <summary>
        /// Gets the vehicles.
        /// </summary>
        /// <returns>The vehicles.</returns>
        internal async Task<List<Vehicle>> GetVehicles()
        {
            HttpResponseMessage httpResponse = await SharedApp.ApiClient.GetAsync("vehicles/list");
            var (success, vehicles) = await ServiceHelper.ReadAndDeserializeContent<List<Vehicle>>(httpResponse);

            if (success)
                return vehicles;
            return null;
        }

        /// <summary>
        /// Gets the privacy text.
        /// </summary>
        /// <returns>The privacy text.</returns>
        internal async Task<string> GetPrivacyText()
        {
            HttpResponseMessage httpResponse = await SharedApp.ApiClient.GetAsync("terms/privacy");
            // The privacy text is deserialized as a JSON string. The terms and FAQ methods below
            // follow the same pattern with different paths.
            var (success, result) = await ServiceHelper.ReadAndDeserializeContent<string>(httpResponse);

            if (success)
            {
                return result;
            }
            return null;
        }

        /// <summary>
        /// Gets the terms and conditions text.
        /// </summary>
        /// <returns>The terms and conditions text.</returns>
        internal async Task<string> GetTermsAndConditionsText()
        {
            HttpResponseMessage httpResponse = await SharedApp.ApiClient.GetAsync("terms/terms");
            var (success, result) = await ServiceHelper.ReadAndDeserializeContent<string>(httpResponse);

            if (success)
            {
                return result;
            }
            return null;
        }

        /// <summary>
        /// Gets the faq text.
        /// </summary>
        /// <returns>The faq text.</returns>
        internal async Task<string> GetFAQText()
        {

            HttpResponseMessage httpResponse = await SharedApp.ApiClient.GetAsync("terms/faq");
            var (success, result) = await ServiceHelper.ReadAndDeserializeContent<string>(httpResponse);

            if (success)
            {
                return result;
            }
            return null;
        }

        /// <summary>
        /// Marks to delete.
        /// </summary>
        /// <returns>The to delete.</returns>
        internal async Task<DateTime?> MarkDeleteMyAccount()
        {
            HttpResponseMessage httpResponse = await SharedApp.ApiClient.GetAsync("accounts/users/me/markDelete");
            // The response is read as a map from names to DateTime values, from which one entry is
            // taken.
            var (success, result) = await ServiceHelper.ReadAndDeserializeContent<Dictionary<string, DateTime>>(httpResponse);

            if (success)
            {
                // The result is the TimeOfDeletion entry. The indexer requires that key to be in
                // the response.
                return result["TimeOfDeletion"];
            }
            return null;
        }

        internal async Task<bool> CancelDeleteMyAccount()
        {
            // Cancelling the deletion is a GET request; only the status is reported.
            HttpResponseMessage httpResponse = await SharedApp.ApiClient.GetAsync("accounts/users/me/cancelDelete");
            return httpResponse.IsSuccessStatusCode;
        }

        /// <summary>
        /// Gets my business.
        /// </summary>
        /// <returns>My business.</returns>
        internal async Task<Business> GetMyBusiness()
        {
            HttpResponseMessage httpResponse = await SharedApp.ApiClient.GetAsync("accounts/users/me/business");
            var (success, myBusiness) = await ServiceHelper.ReadAndDeserializeContent<Business>(httpResponse);
            if (success)
            {
                // A successful response replaces the shared user's Business; on failure the
                // existing value stays.
                SharedApp.User.Business = myBusiness;
                return myBusiness;
            }
            return null;
        }

        /// <summary>
        /// Copies the editable profile fields one to one, except PreferredCulture, which comes from
        /// the phone's current UI culture (for example "nb-NO") rather than from the profile.
        /// </summary>
        private SelvinoUserUpdate SelvinoUserProfileToUpdateModel(SelvinoUserProfile selvinoUserProfile)
        {
            return new SelvinoUserUpdate
            {
                Birthday = selvinoUserProfile.Birthday,
                CampaignCode = selvinoUserProfile.CampaignCode,
                Email = selvinoUserProfile.Email,
                GivenName = selvinoUserProfile.GivenName,
                HomeAddress = selvinoUserProfile.HomeAddress,
                WorkAddress = selvinoUserProfile.WorkAddress,
                Surname = selvinoUserProfile.Surname,
                LastHelpOverlaySeenIndex = selvinoUserProfile.LastHelpOverlaySeenIndex,
                PreferredCulture = CultureInfo.CurrentUICulture.Name,
                PreferredPaymentMethod = selvinoUserProfile.PreferredPaymentMethod,
                ProfilePictureUrl = selvinoUserProfile.ProfilePictureUrl,
                PushProvider = selvinoUserProfile.PushProvider,
                WantsBookingConfirmationByEmail = selvinoUserProfile.WantsBookingConfirmationByEmail,
                WantsNewsletterByEmail = selvinoUserProfile.WantsNewsletterByEmail,
            };
        }

        /// <summary>
        /// Converts the server's recent addresses into view models and keeps input order while
        /// dropping duplicates by coordinate.
        /// </summary>
        private List<AddressViewModel> GetAddressFromRecentAddressesModel(IEnumerable<RecentAddressModel> placesModels)
        {
            List<AddressViewModel> places = new List<AddressViewModel>();
            foreach (RecentAddressModel item in placesModels)
            {
                // An item is added only when no entry already in the list has exactly equal
                // latitude and longitude in its LocationCoordinate. Equal coordinates therefore
                // keep the first item seen, and the comparison is exact equality of the numbers.
                if (places.Count(x => x.Address.LocationCoordinate.Latitude == item.Latitude &&
                                     x.Address.LocationCoordinate.Longitude == item.Longitude) < 1)
                {
                    // The coordinate is stored as the string from Coordinate.ToString, and both
                    // District and Municipality take the item's Municipality value.
                    places.Add(new AddressViewModel()
                    {
                        Address = new OldAddress()
                        {
                            Location = new Coordinate()
                            {
                                Latitude = item.Latitude,
                                Longitude = item.Longitude
                            }.ToString(),
                            StreetName = item.StreetName,
                            HouseNumber = item.HouseNumber,
                            SpecificAddress = item.SpecificStreet,
                            PostCode = item.ZipCode,
                            Municipality = item.Municipality,
                            District = item.Municipality

                        }
                    });
                }
            }
            // An empty input gives an empty list. A null input makes the foreach throw.
            return places;
        }
    }
}
