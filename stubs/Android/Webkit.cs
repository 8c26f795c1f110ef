// Stand-in for Mono.Android's Android.Webkit, Android.Net and Android.Net.Http: a web view that fetches its pages over HTTP (nothing is rendered) and reports them to its client.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;

namespace Android.Webkit
{
    public enum ClientError
    {
        Unknown = -1,
        Timeout = -8
    }

    public interface IWebResourceRequest
    {
        Android.Net.Uri Url { get; }
    }

    public class WebResourceError : Java.Lang.Object
    {
        internal WebResourceError(ClientError errorCode)
        {
            ErrorCode = errorCode;
        }

        public ClientError ErrorCode { get; }
    }

    public class WebResourceResponse : Java.Lang.Object
    {
    }

    public class SslErrorHandler : Java.Lang.Object
    {
        /// <summary>
        /// Does nothing here, and no load ever calls OnReceivedSslError; on Android it lets the
        /// load go on past the certificate error.
        /// </summary>
        public void Proceed()
        {
        }
    }

    public class WebViewClient : Java.Lang.Object
    {
        public virtual void OnPageFinished(WebView view, string url)
        {
        }

        public virtual void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error)
        {
        }

        public virtual void OnReceivedSslError(WebView view, SslErrorHandler handler, Android.Net.Http.SslError error)
        {
        }

        public virtual WebResourceResponse ShouldInterceptRequest(WebView view, IWebResourceRequest request)
        {
            return null;
        }

        public virtual bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request)
        {
            return false;
        }
    }

    // Loads run on the phone's UI loop: the page is fetched, then the client hears OnPageFinished (or OnReceivedError).
    // A link or form the user follows is Navigate/PostUrl.
    public class WebView : Android.Views.ViewGroup
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private WebViewClient client = new WebViewClient();
        private CancellationTokenSource loading;

        public WebView(Context context) : base(context)
        {
        }

        public string Url { get; private set; }

        public string Html { get; private set; }

        public IDictionary<string, string> LastHeaders { get; private set; }

        public void SetWebViewClient(WebViewClient client)
        {
            this.client = client;
        }

        public void StopLoading()
        {
            loading?.Cancel();
        }

        public void LoadUrl(string url, IDictionary<string, string> additionalHttpHeaders)
        {
            Load(new HttpRequestMessage(HttpMethod.Get, url), additionalHttpHeaders);
        }

        public void PostUrl(string url, byte[] postData)
        {
            Load(new HttpRequestMessage(HttpMethod.Post, url) { Content = new ByteArrayContent(postData) { Headers = { { "Content-Type", "application/x-www-form-urlencoded" } } } }, null);
        }

        // A tap on a link: the client may take the load over, as on Android.
        public void Navigate(string url)
        {
            if (!client.ShouldOverrideUrlLoading(this, new Request(url)))
            {
                LoadUrl(url, null);
            }
        }

        private async void Load(HttpRequestMessage message, IDictionary<string, string> headers)
        {
            StopLoading();
            var cancel = loading = new CancellationTokenSource();
            LastHeaders = headers;
            foreach (var header in headers ?? new Dictionary<string, string>())
            {
                message.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            string url = message.RequestUri.ToString();
            // The result is ignored and the page is always fetched, whereas Android would serve a
            // non-null response instead.
            client.ShouldInterceptRequest(this, new Request(url));
            try
            {
                using var response = await Http.SendAsync(message, cancel.Token);
                // The status is not checked: an error page finishes like any other, without
                // Android's HTTP error callback.
                Html = await response.Content.ReadAsStringAsync(cancel.Token);
                Url = response.RequestMessage.RequestUri.ToString();
                client.OnPageFinished(this, Url);
            }
            catch (Exception ex) when (!cancel.IsCancellationRequested && (ex is HttpRequestException || ex is TaskCanceledException))
            {
                client.OnReceivedError(this, new Request(url), new WebResourceError(ex is TaskCanceledException ? ClientError.Timeout : ClientError.Unknown));
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
            }
        }

        private sealed class Request : IWebResourceRequest
        {
            public Request(string url)
            {
                Url = Android.Net.Uri.Parse(url);
            }

            public Android.Net.Uri Url { get; }
        }
    }
}

namespace Android.Net
{
    public sealed class Uri : Java.Lang.Object
    {
        private readonly string text;

        private Uri(string text)
        {
            this.text = text;
        }

        public static Uri Parse(string uriString)
        {
            return new Uri(uriString);
        }

        public static Uri FromParts(string scheme, string ssp, string fragment)
        {
            return new Uri(scheme + ":" + System.Uri.EscapeDataString(ssp ?? "") + (fragment != null ? "#" + System.Uri.EscapeDataString(fragment) : ""));
        }

        public string Scheme => text.IndexOf(':') is int colon && colon > 0 ? text.Substring(0, colon) : null;

        public string Host => System.Uri.TryCreate(text, UriKind.Absolute, out var uri) && uri.Host.Length > 0 ? uri.Host : null;

        public string GetQueryParameter(string key)
        {
            int start = text.IndexOf('?');
            if (start < 0)
            {
                return null;
            }
            int end = text.IndexOf('#', start);
            var query = end < 0 ? text.Substring(start + 1) : text.Substring(start + 1, end - start - 1);
            // Unlike Android, a plus stays a plus rather than becoming a space, and an opaque URI
            // is parsed rather than throwing.
            return query.Split('&').Select(p => p.Split('=', 2))
                .Where(p => System.Uri.UnescapeDataString(p[0]) == key)
                .Select(p => p.Length > 1 ? System.Uri.UnescapeDataString(p[1]) : "")
                .FirstOrDefault();
        }

        public override string ToString()
        {
            return text;
        }
    }
}

namespace Android.Net.Http
{
    public enum SslErrorType
    {
        InvalidDate = 4
    }

    public class SslError : Java.Lang.Object
    {
        /// <summary>
        /// Never set, so PrimaryError is always 0 and Url null here, unlike Android, which fills
        /// both from the failed load.
        /// </summary>
        public SslErrorType PrimaryError { get; }

        public string Url { get; }
    }
}
