/*
 * Registering for push here only deletes the current Firebase instance ID.
 */
using SharedForms.DependecyServices;

namespace Shared.Droid.Dependencies
{
    public class PushService : IPushService
    {
        public void RegisterForPushService()
        {
            Firebase.Iid.FirebaseInstanceId.Instance.DeleteInstanceId();
        }
    }
}
