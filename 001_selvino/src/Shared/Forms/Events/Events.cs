using Prism.Events;

namespace Shared.Forms.Events
{
    public class DibsIsBusyEvent : PubSubEvent<bool> { }

    public class ClosePaymentWindowEvent : PubSubEvent { }

    /// <summary>
    /// The "status" query value of the link Vipps returns to the app with.
    /// </summary>
    public class VippsPaymentResultEvent : PubSubEvent<string> { }
}
