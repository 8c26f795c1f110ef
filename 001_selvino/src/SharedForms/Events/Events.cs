using System;
using System.Collections.Generic;
using Prism.Events;
using Shared.Forms.Models;
using SharedForms.Controls;
using SharedForms.Models;
using selvino.Services;

namespace SharedForms.Events
{
    public class LogoutEvent : PubSubEvent { }

    public class UpdateUserEvent : PubSubEvent { }

    public class NoConnectionToServiceEvent : PubSubEvent { }

    public class AppConfigurationUpdate : PubSubEvent<AppConfiguration> { }

    public class ToastMessageEvent : PubSubEvent<ErrorModel> { }

    public class CheckInOrderUpdateReceivedEvent : PubSubEvent<List<OrderUpdate>> { }

    public class CheckInNearbyCarsReceivedEvent : PubSubEvent<List<Car>> { }

    public class DriverInstructionCheckinEvent : PubSubEvent<DriverInstructionWithPolylines> { }

    /// <summary>
    /// The new screen width in device units.
    /// </summary>
    public class AppOrientationChangedEvent : PubSubEvent<int> { }

    public class NavigateToPositionEvent : PubSubEvent<Position> { }

    public class ToggleMenuIsPresentedEvent : PubSubEvent<bool> { }

    /// <summary>
    /// The Vipps payment URL, and whether the Vipps app is installed.
    /// </summary>
    public class BeginAndroidVippsPayment : PubSubEvent<Tuple<string, bool>> { }

    /// <summary>
    /// The phone number to dial.
    /// </summary>
    public class AndroidCallCompanyEvent : PubSubEvent<string> { }
}
