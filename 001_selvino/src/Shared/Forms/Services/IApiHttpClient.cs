/*
 * Abstracts the HTTP calls the app makes. There are generic verb methods that return raw
 * responses, plus SMS-code requests, login and device creation. RequestSmsCode and Login both take
 * a phone number, and Login also takes the SMS code.
 */
using Shared.Forms.Models;
using SharedForms.Helpers;
using SharedForms.Models;
using System.Net.Http;
using System.Threading.Tasks;

namespace Shared.Forms.Services
{
    public interface IApiHttpClient
    {
        Task<HttpResponseMessage> DeleteAsync(string requestUri);

        Task<HttpResponseMessage> GetAsync(string requestUri);

        Task<HttpResponseMessage> PostAsync(string requestUri, HttpContent content);

        Task<HttpResponseMessage> PutAsync(string requestUri, HttpContent content);

        Task<HttpResponseMessage> SendAsync(HttpRequestMessage request);

        Task<HttpResponseMessage> Login(string phoneNumber, string smsCode);

        Task<HttpResponseMessage> RequestSmsCode(string phoneNumber);

        /// <summary>
        /// Unlike the other members, this returns its outcome typed as a Result of DeviceClient and
        /// HttpResponseMessage rather than a bare response.
        /// </summary>
        Task<Result<DeviceClient, HttpResponseMessage>> CreateDeviceAsync();
    }
}
