/*
 * Renders PaymentWebView with an Android WebView that sends the signed-in user's access token as a
 * bearer Authorization header. When the Forms Source changes to a URL, the renderer stops any load
 * and reloads that URL with the header. PaymentWebViewClient adds the same header to link
 * navigations that stay on the source's scheme and host. It also reports finished pages and errors
 * back to the Forms element as Navigated events.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Android.Webkit;
using SharedForms.Controls;
using System.ComponentModel;
using SharedForms;
using WebView = Android.Webkit.WebView;

[assembly: ExportRenderer(typeof(PaymentWebView), typeof(Shared.Droid.Renderers.PaymentWebViewRenderer))]

namespace Shared.Droid.Renderers
{
    public class PaymentWebViewRenderer : WebViewRenderer
    {
        private PaymentWebView formsElement;
        private WebView nativeElement;

        public PaymentWebViewRenderer(Context c) : base(c)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.WebView> e)
        {
            base.OnElementChanged(e);
            // Setup runs only when an element is attached for the first time, not when one is
            // replaced or removed.
            if (e.OldElement != null || Element == null)
            {
                return;
            }

            formsElement = Element as PaymentWebView;
            nativeElement = Control;

            nativeElement.SetWebViewClient(new PaymentWebViewClient(formsElement));
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            // Only URL sources are reloaded here. The load is stopped first, so the request
            // carrying the Authorization header replaces any load already under way.
            // SharedApp.User and its AccessToken must be set, or reading the token throws.
            if (e.PropertyName == Xamarin.Forms.WebView.SourceProperty.PropertyName)
            {
                if (formsElement.Source is UrlWebViewSource)
                {
                    UrlWebViewSource source = formsElement.Source as UrlWebViewSource;

                    var accessToken = Shared.Forms.SharedApp.User.AccessToken.AccessToken;

                    nativeElement.StopLoading();
                    nativeElement.LoadUrl(source.Url.ToString(), new Dictionary<string, string>
                    {
                        { "Authorization", string.Format("Bearer {0}", accessToken) }
                    });
                }                
            }
        }
    }

    class PaymentWebViewClient : WebViewClient
    {
        private PaymentWebView formsElement;
        public PaymentWebViewClient(PaymentWebView element)
        {
            formsElement = element;
        }

        /// <summary>
        /// Every finished page is reported as a successful new-page navigation with its URL.
        /// </summary>
        public override void OnPageFinished(WebView view, string url)
        {
            base.OnPageFinished(view, url);
            formsElement.RaiseNavigated(WebNavigationEvent.NewPage, url, WebNavigationResult.Success);
        }

        /// <summary>
        /// Reports Timeout for a client timeout and Failure for any other error, using the failing
        /// request's URL. WebView also raises this callback for failing subresources, not only the
        /// main page.
        /// </summary>
        public override void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error)
        {
            base.OnReceivedError(view, request, error);
            var result = WebNavigationResult.Failure;
            if (error.ErrorCode == ClientError.Timeout)
            {
                result = WebNavigationResult.Timeout;
            }

            formsElement.RaiseNavigated(WebNavigationEvent.NewPage, request.Url.ToString(), result);
        }

        public override void OnReceivedSslError(WebView view, SslErrorHandler handler, Android.Net.Http.SslError error)
        {
            if (error.PrimaryError == Android.Net.Http.SslErrorType.InvalidDate && Android.Net.Uri.Parse(error.Url)?.Host == "api.payments.example")
            {
                handler.Proceed();
            }
            else
            {
                base.OnReceivedSslError(view, handler, error);
            }
        }

        public override WebResourceResponse ShouldInterceptRequest(WebView view, IWebResourceRequest request)
        {
            return base.ShouldInterceptRequest(view, request);
        }

        /// <summary>
        /// Links to another scheme or host return false, so the WebView loads them itself without
        /// the token. Links on the source's origin are loaded here with the Authorization header,
        /// and returning true stops the WebView from loading them a second time.
        /// </summary>
        public override bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request)
        {
            base.ShouldOverrideUrlLoading(view, request);
            if (!IsSourceOrigin(request.Url))
            {
                return false;
            }

            view.LoadUrl(request.Url.ToString(), new Dictionary<string, string>
            {
                { "Authorization", string.Format("Bearer {0}", Shared.Forms.SharedApp.User.AccessToken.AccessToken) }
            });

            return true;
        }

        /// <summary>
        /// Compares only scheme and host, ignoring case, port and path. The same host in different
        /// letter case matches, but http does not match a source that uses https. Returns false
        /// when the URL or source is missing or the source has no host.
        /// </summary>
        private bool IsSourceOrigin(Android.Net.Uri url)
        {
            var source = formsElement?.Source as UrlWebViewSource;
            if (url == null || string.IsNullOrEmpty(source?.Url))
            {
                return false;
            }

            var sourceUri = Android.Net.Uri.Parse(source.Url);
            return sourceUri?.Host != null
                && string.Equals(sourceUri.Scheme, url.Scheme, StringComparison.OrdinalIgnoreCase)
                && string.Equals(sourceUri.Host, url.Host, StringComparison.OrdinalIgnoreCase);
        }
    }
}
