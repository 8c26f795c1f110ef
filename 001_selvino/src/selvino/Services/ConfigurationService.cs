/*
 * Fetches the app configuration from the API. On success it stores the result in
 * SharedApp.AppConfiguration and publishes it on AppConfigurationUpdate so subscribed view models
 * react.
 */
using System.Threading.Tasks;
using selvino.Helpers;
using Shared.Forms;
using SharedForms.Events;

namespace selvino.Services
{
    public static class ConfigurationService
    {
        /// <summary>
        /// Returns true even when the fetch fails; the Async variant passes the real outcome
        /// through.
        /// </summary>
        public static async Task<bool> GetAppConfigurationSettings()
        {
            await GetAppConfigFromAPIAsync();
            return true;
        }
        public static async Task<bool> GetAppConfigurationSettingsAsync()
        {
           return await GetAppConfigFromAPIAsync();
        }

        private static async Task<bool> GetAppConfigFromAPIAsync()
        {
            var (success, contents) = await ServiceHelper.ReadAndDeserializeContent<AppConfiguration>(await SharedApp.ApiClient.GetAsync("appConfiguration/mine"));

            // A failed read leaves the stored configuration unchanged and publishes nothing.
            if (success)
            {
                SharedApp.AppConfiguration = contents;
                SharedApp.EventAggregator.GetEvent<AppConfigurationUpdate>().Publish(contents);
                return true;
            }

            return false;
        }
    }
}
