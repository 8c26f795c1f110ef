/*
 * Wraps one shared HttpClient that talks JSON to the service at SharedApp.ServiceConnectionUrl and
 * keeps a Bearer token on its default headers. Every public request method sends through Request,
 * which on a 401 refreshes the token at most once per wave of failures, under a semaphore, and
 * then resends the call once. Login and RefreshToken both post form data to the same token path
 * and, on success, write the token into SharedApp.User and the authorization header, so later
 * calls pick it up. ClearHttpClientInstance drops the shared instance, and the next read of Client
 * builds a new one from the current app settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using selvino.Helpers;
using Newtonsoft.Json;
using Shared.Forms.Models;
using SharedForms;
using SharedForms.Events;
using SharedForms.Helpers;
using SharedForms.Models;
using SharedForms.Services;

namespace Shared.Forms.Services
{
    public sealed class OauthHttpClient : IApiHttpClient
    {
        /// <summary>
        /// Guards both creation in Client and clearing in ClearHttpClientInstance, so two threads
        /// reading Client at once get one instance and a clear cannot interleave with a build.
        /// </summary>
        private static readonly object instanceLock = new object();

        private static OauthHttpClient singletonInstance;

        /// <summary>
        /// Relative path of the token endpoint, set by GetClient and resolved against the
        /// HttpClient base address; Login and RefreshToken both post to it.
        /// </summary>
        private readonly string url;

        private readonly HttpClient httpClient;

        /// <summary>
        /// Lets only one caller at a time decide whether to refresh after a 401; with a count of 1
        /// it acts as a lock that can be held across awaits.
        /// </summary>
        private readonly SemaphoreSlim tokenRefreshSemaphore = new SemaphoreSlim(1, 1);

        // Is changed on token refresh, and value stored before http request, to know if a token refresh is needed when a http call fail on unauthorized, twice at the same time would result in one token refresh
        private volatile int refreshId;

        /// <summary>
        /// Returns the default HttpClient.
        /// </summary>
        public static OauthHttpClient Client
        {
            get
            {
                lock (instanceLock)
                {
                    // Built lazily on first read; after ClearHttpClientInstance sets it to null,
                    // the next read builds a fresh HttpClient.
                    if (singletonInstance == null)
                    {
                        singletonInstance = GetClient();
                    }

                    return singletonInstance;
                }
            }
        }

        private OauthHttpClient(HttpClient httpClient, string url)
        {
            this.url = url;
            this.httpClient = httpClient;
            // An instance built while a user with a token is already loaded starts authenticated;
            // otherwise the header stays empty until Login or RefreshToken sets it.
            if (SharedApp.User?.AccessToken != null)
            {
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", SharedApp.User.AccessToken.AccessToken);
            }
        }

        private static OauthHttpClient GetClient()
        {
            var client = new HttpClient { BaseAddress = new Uri(SharedApp.ServiceConnectionUrl) };

            var headers = client.DefaultRequestHeaders;
            headers.Accept.Clear();
            headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            headers.Add("X-Client-UserAgent", SharedApp.UserAgent);
            headers.Add("X-Client-Version", SharedApp.AppVersion);

            // The UI culture is read only when the instance is built, so a later culture change
            // reaches the headers only after ClearHttpClientInstance.
            var culture = CultureInfo.CurrentUICulture;
            if (culture != null)
            {
                headers.AcceptLanguage.Add(new StringWithQualityHeaderValue(culture.Name));
                headers.Add("X-Client-Language", culture.Name);
            }

            // Each app name that matches one of these checks adds its own app-ID header; a name
            // that matches none sends no app-ID header at all.
            if (SharedApp.AppName == SharedApp.AppNameVelvelio())
            {
                headers.Add("X-QUAVOVEL-App-ID", "YOUR_APP_ID_1");
            }

            if (SharedApp.AppName == "no.melmetia.brirolia")
            {
                headers.Add("X-QUAVOVEL-App-ID", "YOUR_APP_ID_2");
            }

            if (SharedApp.AppName == SharedApp.AppNameTaxiGarnevan())
            {
                headers.Add("X-QUAVOVEL-App-ID", "YOUR_APP_ID_3");
            }

            if (SharedApp.AppName == SharedApp.AppNameTaxiMelrobex())
            {
                headers.Add("X-QUAVOVEL-App-ID", "YOUR_APP_ID_4");
            }

            if (SharedApp.AppName == SharedApp.AppNameDallelinTaxi())
            {
                headers.Add("X-QUAVOVEL-App-ID", "YOUR_APP_ID_5");
            }

            if (SharedApp.AppName == "no.melmetia.priredex")
            {
                headers.Add("X-QUAVOVEL-App-ID", "YOUR_APP_ID_6");
            }

            if (SharedApp.AppName == "no.melmetia.welviza")
            {
                headers.Add("X-QUAVOVEL-App-ID", "YOUR_APP_ID_7");
            }

            if (SharedApp.AppName == "no.melmetia.selvino")
            {
                headers.Add("X-QUAVOVEL-App-ID", "YOUR_APP_ID_8");
            }

            if (SharedApp.AppName == "no.melmetia.norviriadriver")
            {
                headers.Add("X-QUAVOVEL-App-ID", "YOUR_APP_ID_9");
            }

            if (SharedApp.AppName == "no.melmetia.veltevo")
            {
                headers.Add("X-QUAVOVEL-App-ID", "YOUR_APP_ID_10");
            }

            if (SharedApp.AppName == "no.melmetia.brisavio")
            {
                headers.Add("X-QUAVOVEL-App-ID", "YOUR_APP_ID_11");
            }

            if (SharedApp.AppName == "no.melmetia.torvanix")
            {
                headers.Add("X-QUAVOVEL-App-ID", "YOUR_APP_ID_12");
            }
            if (SharedApp.AppName == "no.melmetia.zenvitra")
            {
                headers.Add("X-QUAVOVEL-App-ID", "YOUR_APP_ID_13");
            }
            if (SharedApp.AppName == "no.melmetia.brakarfleks")
            {
                headers.Add("X-QUAVOVEL-App-ID", "YOUR_APP_ID_14");
            }
            if (SharedApp.AppName == "no.melmetia.misator")
            {
                headers.Add("X-QUAVOVEL-App-ID", "YOUR_APP_ID_15");
            }
            if (SharedApp.AppName == "no.melmetia.quavotra")
            {
                headers.Add("X-QUAVOVEL-App-ID", "YOUR_APP_ID_16");
            }
            if (SharedApp.AppName == "no.melmetia.selbera")
            {
                headers.Add("X-QUAVOVEL-App-ID", "YOUR_APP_ID_17");
            }
            if (SharedApp.AppName == "no.melmetia.miritec")
            {
                headers.Add("X-QUAVOVEL-App-ID", "YOUR_APP_ID_18");
                // Only this branch also adds a codename header.
                headers.Add("X-Client-Codename", "El_Paso");
            }

            return new OauthHttpClient(client, "oauth/token");
        }

        public static void ClearHttpClientInstance()
        {
            lock (instanceLock)
            {
                // Removing the header before dropping the instance means code still holding the
                // old instance no longer sends the token.
                if (singletonInstance?.httpClient?.DefaultRequestHeaders?.Authorization != null)
                {
                    singletonInstance.httpClient.DefaultRequestHeaders.Authorization = null;
                }

                singletonInstance = null;
            }
        }
        /// <summary>
        /// Like the other verb helpers, this only wraps the HttpClient call in a lambda so Request
        /// can invoke it a second time after a token refresh.
        /// </summary>
        public Task<HttpResponseMessage> DeleteAsync(string requestUri)
        {
            return Request(() =>
            {
                return httpClient.DeleteAsync(requestUri);
            });
        }

        public Task<HttpResponseMessage> GetAsync(string requestUri)
        {
            return Request(() =>
            {
                return httpClient.GetAsync(requestUri);
            });
        }

        /// <summary>
        /// Uses the password grant, with the phone number as username and the SMS code as password,
        /// identifying the device by SharedApp.User.DeviceClient; a null phone number, user or
        /// device client throws here before anything is sent.
        /// </summary>
        public async Task<HttpResponseMessage> Login(string phoneNumber, string smsCode)
        {
            var values = new Dictionary<string, string>
            {
                { "username", phoneNumber.Trim() },
                { "password", smsCode },
                { "grant_type", "password" },
                { "client_id", SharedApp.User.DeviceClient.ClientId.ToString() },
                { "client_secret", SharedApp.User.DeviceClient.ClientSecret }
            };

            var httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new FormUrlEncodedContent(values)
            };

            // Going through SendAsync means a 401 here leads to a refresh attempt and one resend
            // of a copied message before the result is read.
            HttpResponseMessage response = await SendAsync(httpRequestMessage);
            (bool success, AuthToken authToken) = await ServiceHelper.ReadAndDeserializeContent<AuthToken>(response);
            // On failure the token and header are left unchanged and the caller inspects the
            // returned response.
            if (success)
            {
                SharedApp.User.AccessToken = authToken;
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", authToken.AccessToken);
            }

            return response;
        }

        public async Task<HttpResponseMessage> RequestSmsCode(string phoneNumber)
        {
            var values = new Dictionary<string, string>
            {
                { "PhoneNumber", phoneNumber }
            };

            var content = new StringContent(JsonConvert.SerializeObject(values), Encoding.UTF8, "application/json");
            // Posted through PostAsync, so it shares the refresh-and-retry and error mapping of
            // Request.
            return await PostAsync("oauth/sms", content);
        }

        public async Task<Result<DeviceClient, HttpResponseMessage>> CreateDeviceAsync()
        {
            // Id and secret are generated locally; a GUID's 16 bytes encode to 24 Base64
            // characters ending in "==", which are stripped, leaving at most 22 characters before
            // the tick count is appended.
            var client = new DeviceClient
            {
                ClientId = Guid.NewGuid(),
                ClientName = SharedApp.AppName,
                ClientSecret = Convert.ToBase64String(Guid.NewGuid().ToByteArray()).Replace("=", "").Replace("+", "") + DateTime.UtcNow.Ticks
            };

            var content = new StringContent(JsonConvert.SerializeObject(client), Encoding.UTF8, "application/json");
            var response = await PostAsync("clients", content);

            // The success value is the locally built client, not anything read from the response,
            // and this method does not store it; Login and RefreshToken read credentials from
            // SharedApp.User.DeviceClient.
            return !response.IsSuccessStatusCode ? Result.ToFailure<DeviceClient, HttpResponseMessage>(response) : Result.ToSuccess<DeviceClient, HttpResponseMessage>(client);
        }

        public Task<HttpResponseMessage> PostAsync(string requestUri, HttpContent content)
        {
            return Request(() =>
            {
                return httpClient.PostAsync(requestUri, content);
            });
        }

        public Task<HttpResponseMessage> PutAsync(string requestUri, HttpContent content)
        {
            return Request(() =>
            {
                return httpClient.PutAsync(requestUri, content);
            });
        }

        public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request)
        {
            // A message can be sent only once, so the retry after a 401 sends a copy of it.
            var sent = false;
            return Request(() =>
            {
                // The copy takes only method, URI and content, so headers set on the original
                // message are not carried to the resend.
                var message = sent ? new HttpRequestMessage(request.Method, request.RequestUri) { Content = request.Content } : request;
                sent = true;
                return httpClient.SendAsync(message);
            });
        }

        /// <summary>
        /// Called only from Request while tokenRefreshSemaphore is held; it sends with httpClient
        /// directly rather than through Request, so a 401 on the refresh itself cannot start
        /// another refresh.
        /// </summary>
        private async Task RefreshToken()
        {
            // With no user in memory, the stored one is loaded; with nothing stored it returns
            // without changes, and Request still resends the original call.
            if (SharedApp.User == null)
            {
                User authUser = await SharedApp.StorageService.GetUserAuthFromStorage();
                if (authUser == null)
                {
                    return;
                }

                SharedApp.User = authUser;
            }

            // A user with no token yet, as after a refused first login, has nothing to refresh.
            if (SharedApp.User.AccessToken == null)
            {
                return;
            }

            var values = new Dictionary<string, string>
            {
                { "refresh_token", SharedApp.User.AccessToken.RefreshToken },
                { "grant_type", "refresh_token" },
                { "client_id", SharedApp.User.DeviceClient.ClientId.ToString() },
                { "client_secret", SharedApp.User.DeviceClient.ClientSecret }
            };

            var httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new FormUrlEncodedContent(values)
            };

            HttpResponseMessage response = await httpClient.SendAsync(httpRequestMessage);
            (bool success, AuthToken authToken) = await ServiceHelper.ReadAndDeserializeContent<AuthToken>(response);
            if (success)
            {
                // The persisted "AccessToken" value is replaced so it matches the token now in
                // memory, and the header update makes the resend in Request use it.
                SharedApp.User.AccessToken = authToken;
                SharedApp.StorageService.RemoveValue("AccessToken");
                await SharedApp.StorageService.SaveValueAsStringAsync("AccessToken", JsonConvert.SerializeObject(SharedApp.User.AccessToken));

                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", authToken.AccessToken);
            }
            else if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // A refused refresh logs out only a user with a loaded profile; otherwise nothing
                // changes and Request still resends the call.
                if (SharedApp.User?.Profile != null)
                {
                    SharedApp.EventAggregator.GetEvent<LogoutEvent>().Publish();
                }
            }
            else if (response.StatusCode == HttpStatusCode.BadRequest)
            {
                // A bad request is reported to App Center with the device id, device name and
                // status code, then the stored "SelvinoClient" value is removed and a logout is
                // published; any other failing status changes nothing.
                var exception = new Exception("RefreshToken got bad request from service");
                var properties = new Dictionary<string, string>
                    {
                        { "Device ID", SharedApp.User?.DeviceClient?.ClientId.ToString() },
                        { "Device name", SharedApp.User?.DeviceClient?.ClientName },
                        { "response content",  response.StatusCode.ToString() }
                    };

                Microsoft.AppCenter.Crashes.Crashes.TrackError(exception, properties);
                SharedApp.StorageService.RemoveValue("SelvinoClient");
                SharedApp.EventAggregator.GetEvent<LogoutEvent>().Publish();
            }
        }

        private async Task<HttpResponseMessage> Request(Func<Task<HttpResponseMessage>> sendRequest)
        {
            var refreshIdAtStart = refreshId;
            try
            {
                var response = await sendRequest.Invoke();

                if (response.IsSuccessStatusCode)
                {
                    return response;
                }

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    await tokenRefreshSemaphore.WaitAsync();
                    try
                    {
                        // Example: calls A and B both start with refreshId 7 and both get 401; A
                        // takes the semaphore, refreshes and sets a new id, so B then sees the
                        // change, skips the refresh and just resends with the header A set.
                        if (refreshIdAtStart == refreshId)
                        {
                            try
                            {
                                await RefreshToken();
                            }
                            finally
                            {
                                // Changed in finally so the id moves on even when RefreshToken
                                // throws, which keeps callers queued behind this one from
                                // repeating the same refresh.
                                refreshId = new Random().Next();
                            }
                        }
                    }
                    finally
                    {
                        tokenRefreshSemaphore.Release();
                    }

                    // The first response is disposed before the single resend; whatever the resend
                    // returns, including another 401, goes back to the caller.
                    response.Dispose();
                    return await sendRequest.Invoke();
                }

                // Other failing statuses are returned untouched for the caller to check.
                return response;

            }
            catch (TaskCanceledException)
            {
                // A timeout or cancellation, whether in the first send, the refresh or the resend,
                // comes back as a synthetic 408 instead of an exception.
                return new HttpResponseMessage(HttpStatusCode.RequestTimeout);
            }
            catch (Exception)
            {
                // Any other exception, such as a network failure or one thrown by RefreshToken, is
                // treated as the service being unreachable: an event is published and a synthetic
                // 503 is returned.
                SharedApp.EventAggregator.GetEvent<NoConnectionToServiceEvent>().Publish();
                return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
            }
        }
    }
}
