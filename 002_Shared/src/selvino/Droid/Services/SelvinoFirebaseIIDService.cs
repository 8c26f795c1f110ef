/*
 * Handles Firebase instance-ID token refreshes by storing the new token under "PushToken" and then
 * sending it to the account service. The stored copy is removed only when that update reports
 * success.
 */
using System;
using Android.App;
using Android.Util;
using Firebase.Iid;
using Shared.Forms;
using Xamarin.Essentials;

namespace selvino.Droid.Services
{
    [Service]
    [IntentFilter(new[] { "com.google.firebase.INSTANCE_ID_EVENT" })]
    public class SelvinoFirebaseIIDService : FirebaseInstanceIdService
    {
        const string TAG = "MyFirebaseIIDService";
        public async override void OnTokenRefresh()
        {
            var refreshedToken = FirebaseInstanceId.Instance.Token;
            Log.Debug(TAG, "Refreshed token received");
           
            //Send Token to Server
            await SharedApp.StorageService.SaveValueAsStringAsync("PushToken", refreshedToken);

            // Starts false so that a thrown exception, which is swallowed below, leaves the token
            // stored.
            var success = false;
            try
            {
                success = await SharedApp.AccountsService.UpdatePushToken(refreshedToken);
            }
            catch (Exception)
            {
            }
            if (success)
            {
                SharedApp.StorageService.RemoveValue("PushToken");
            }
        }
    }
}
