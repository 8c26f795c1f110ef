using System.Threading.Tasks;
using Newtonsoft.Json;
using SharedForms.Models;
using Xamarin.Essentials;

namespace SharedForms.Services
{
    /// <summary>
    /// Keeps string values by key in the device preferences. Booleans are stored as "True"/"False".
    /// </summary>
    public class StorageService
    {
        public Task<string> GetStoredValueAsStringAsync(string key)
        {
            return Task.FromResult(Preferences.Get(key, null));
        }

        public async Task<bool> GetStoredValueAsBoolAsync(string key)
        {
            return bool.TryParse(await GetStoredValueAsStringAsync(key), out var value) && value;
        }

        public Task<bool> SaveValueAsStringAsync(string key, string value)
        {
            Preferences.Set(key, value);
            return Task.FromResult(true);
        }

        /// <summary>
        /// False when nothing was stored under the key.
        /// </summary>
        public bool RemoveValue(string key)
        {
            if (!Preferences.ContainsKey(key))
            {
                return false;
            }

            Preferences.Remove(key);
            return true;
        }

        /// <summary>
        /// The user as the last login left it: the device client ("SelvinoClient") and the token
        /// ("AccessToken"); null unless both are stored.
        /// </summary>
        public async Task<User> GetUserAuthFromStorage()
        {
            var deviceClient = await GetStoredValueAsStringAsync("SelvinoClient");
            var accessToken = await GetStoredValueAsStringAsync("AccessToken");
            if (deviceClient == null || accessToken == null)
            {
                return null;
            }

            return new User
            {
                DeviceClient = JsonConvert.DeserializeObject<DeviceClient>(deviceClient),
                AccessToken = JsonConvert.DeserializeObject<AuthToken>(accessToken)
            };
        }
    }
}
