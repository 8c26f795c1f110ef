/*
 * Implements IApiHttpClient by forwarding every call to another IApiHttpClient given to the
 * constructor and returning what it returns. Only CreateDeviceAsync differs: it passes the inner
 * result through Copy before returning it. The HTTP verbs, SMS code request and login therefore
 * behave exactly as the wrapped client does, including its failures.
 */
using System.Net.Http;
using System.Threading.Tasks;
using SharedForms.Helpers;
using SharedForms.Models;
namespace Shared.Forms.Services
{
    public class ApiHttpClient : IApiHttpClient
    {
        private readonly IApiHttpClient apiHttpClient;

        public ApiHttpClient(IApiHttpClient apiHttpClient)
        {
            // There is no null check, so the inner client must be non-null before any member is
            // called.
            this.apiHttpClient = apiHttpClient;
        }

        /// <summary>
        /// This is the one member that post-processes the inner result rather than returning it as
        /// is.
        /// </summary>
        public async Task<Result<DeviceClient, HttpResponseMessage>> CreateDeviceAsync() => (await this.apiHttpClient.CreateDeviceAsync()).Copy();

        public async Task<HttpResponseMessage> DeleteAsync(string requestUri) => await this.apiHttpClient.DeleteAsync(requestUri);

        public async Task<HttpResponseMessage> GetAsync(string requestUri) => await this.apiHttpClient.GetAsync(requestUri);

        public async Task<HttpResponseMessage> Login(string phoneNumber, string smsCode) => await this.apiHttpClient.Login(phoneNumber, smsCode);

        public async Task<HttpResponseMessage> PostAsync(string requestUri, HttpContent content) => await this.apiHttpClient.PostAsync(requestUri, content);

        public async Task<HttpResponseMessage> PutAsync(string requestUri, HttpContent content) => await this.apiHttpClient.PutAsync(requestUri, content);

        public async Task<HttpResponseMessage> RequestSmsCode(string phoneNumber) => await this.apiHttpClient.RequestSmsCode(phoneNumber);

        public async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request) => await this.apiHttpClient.SendAsync(request);
    }

}
