/*
 * Declares a single call that registers with the push service.
 */
namespace SharedForms.DependecyServices
{
    public interface IPushService
    {
        void RegisterForPushService();
    }
}
