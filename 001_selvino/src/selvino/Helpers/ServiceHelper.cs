using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace selvino.Helpers
{
    public static class ServiceHelper
    {
        /// <summary>
        /// (false, default) when there is no response, it is not a success, or its body is not
        /// JSON of T; otherwise (true, the value).
        /// </summary>
        public static async Task<(bool, T)> ReadAndDeserializeContent<T>(HttpResponseMessage response)
        {
            if (response == null || !response.IsSuccessStatusCode || response.Content == null)
            {
                return (false, default);
            }

            try
            {
                var value = JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
                return (value != null, value);
            }
            catch (JsonException)
            {
                return (false, default);
            }
        }
    }
}
