// Stand-in for the AndroidX (core, cardview), Firebase (app, instance id, messaging) and Mapbox Android bindings: nothing leaves the phone.
using System;
using System.Linq;
using Android.Content;
using Android.StandIn;

namespace AndroidX.Core.View
{
    public static class ViewCompat
    {
        public static void SetElevation(Android.Views.View view, float elevation)
        {
            view.Elevation = elevation;
        }
    }
}

namespace AndroidX.CardView.Widget
{
    public class CardView : Android.Views.ViewGroup
    {
        public CardView(Context context) : base(context)
        {
        }
    }
}

namespace Firebase
{
    public class FirebaseApp : Java.Lang.Object
    {
        public static FirebaseApp InitializeApp(Context context)
        {
            return new FirebaseApp();
        }
    }
}

namespace Firebase.Iid
{
    public class FirebaseInstanceId : Java.Lang.Object
    {
        public static FirebaseInstanceId Instance { get; } = new FirebaseInstanceId();

        public string Token { get; private set; } = NewToken();

        // Drops the token; Firebase then issues a new one and tells the app's instance id service (on the UI loop here).
        public void DeleteInstanceId()
        {
            Token = NewToken();
            var serviceType = Android.App.Application.Context?.GetType().Assembly.GetTypes()
                .FirstOrDefault(t => typeof(FirebaseInstanceIdService).IsAssignableFrom(t) && !t.IsAbstract);
            if (serviceType != null)
            {
                Phone.Loop.Post(_ => ((FirebaseInstanceIdService)Activator.CreateInstance(serviceType)).OnTokenRefresh(), null);
            }
        }

        private static string NewToken()
        {
            return Guid.NewGuid().ToString("N");
        }
    }

    public class FirebaseInstanceIdService : Android.App.Service
    {
        public virtual void OnTokenRefresh()
        {
        }
    }
}

namespace Firebase.Messaging
{
    public class FirebaseMessagingService : Android.App.Service
    {
        public virtual void OnMessageReceived(RemoteMessage message)
        {
        }
    }

    // A message with a notification body, or (body null) a data-only message.
    public class RemoteMessage : Java.Lang.Object
    {
        private readonly Notification notification;

        /// <summary>
        /// Unlike Firebase, which builds a RemoteMessage from a Bundle, this one holds only a
        /// notification body, with no data payload, title or sender.
        /// </summary>
        public RemoteMessage(string notificationBody)
        {
            notification = notificationBody != null ? new Notification(notificationBody) : null;
        }

        public Notification GetNotification()
        {
            return notification;
        }

        public class Notification : Java.Lang.Object
        {
            internal Notification(string body)
            {
                Body = body;
            }

            public string Body { get; }
        }
    }
}

namespace Com.Mapbox.Mapboxsdk
{
    public class Mapbox : Java.Lang.Object
    {
        public static string AccessToken { get; private set; }

        public static Mapbox GetInstance(Context context, string accessToken)
        {
            AccessToken = accessToken;
            return new Mapbox();
        }
    }
}
