using System.Collections.Generic;
using Android.App;
using Firebase.Messaging;
using SharedForms.Events;
using SharedForms.Models;
using Shared.Forms;
using Xamarin.Essentials;

namespace selvino.Droid.Services
{
    [Service]
    [IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class SelvinoFirebaseMessagingService : FirebaseMessagingService
    {
        public override void OnMessageReceived(RemoteMessage message)
        {
            var toastEvent = SharedApp.EventAggregator.GetEvent<ToastMessageEvent>();
            // Every message becomes a self-hiding info toast showing only the notification body;
            // any data payload is not read, so a message without a notification part shows nothing.
            toastEvent.Publish(new ErrorModel() { AutoHideMessage = true, DisplayError = message.GetNotification()?.Body, Categories = new List<ErrorCategory> { ErrorCategory.Info } });
        }
    }
}
