/*
 * A web view for a payment page that exposes its own navigated and error events, fired only when
 * other code calls the public raise methods. Its start page and authorization header constants are
 * shared statics.
 */
using System;

using Xamarin.Forms;
using Shared.Forms;

namespace SharedForms.Controls
{
    public class NavigationErrorEventArgs : EventArgs
    {
        public string Url { get; private set; }
        public string ErrorTitle { get; private set; }
        public string ErrorMessage { get; private set; }

        public NavigationErrorEventArgs(string url, string title, string message)
        {
            ErrorTitle = title;
            ErrorMessage = message;
            Url = url;
        }
    }

    public class PaymentWebView : WebView
    {
        public event EventHandler<WebNavigatedEventArgs> NavigatedOverride;
        public event EventHandler<NavigationErrorEventArgs> NavigationError;

        /// <summary>
        /// Built once, when the type is first used, keeping only the host and port of the service
        /// URL and always using https; an unparsable URL makes the Uri constructor throw.
        /// </summary>
        public static string StartPage = "https://" + new Uri(SharedApp.ServiceConnectionUrl).Authority + "/paymentView";
        public const string AuthHeaderName = "Authorization";
        public const string AuthHeaderValueFormat = "Bearer {0}";

        public void RaiseNavigated(WebNavigationEvent navEvent, string url, WebNavigationResult result)
        {
            // The event's source is the view's current Source, while the url argument is passed
            // separately.
            NavigatedOverride?.Invoke(this, new WebNavigatedEventArgs(navEvent, Source, url, result));
        }

        public void RaiseNavigationError(string url, string title, string message)
        {
            NavigationError?.Invoke(this, new NavigationErrorEventArgs(url, title, message));
        }
    }
}
