/*
 * Drives the driver app through a PhoneSession against a BookingApiServer per test, while
 * OtherPhone plays the other people on that server over plain HTTP: a rider who places and cancels
 * orders, or a second driver. Tests get on duty through SignIn, OnDuty and WaitUntilOnDuty, then
 * call Poll to run the instruction check-in at once. Views are found by their text or by the
 * object bound to them through Shown, which also walks list view cells, and IsShown, which needs
 * every view up to the page to be visible. Phone.Dialogs, Phone.DialogAnswers, PopupNavigation and
 * the audio player are shared by the process, so an answer is queued before the tap that opens its
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Android.StandIn;
using Naxam.Controls.Forms;
using Plugin.SimpleAudioPlayer;
using Rg.Plugins.Popup.Services;
using selvino.Helpers;
using selvino.ViewModels;
using selvino.Views;
using selvino.Views.Driver;
using selvino.Views.Driver.Popups;
using Shared.Forms;
using Shared.Forms.Models;
using SharedForms.Resources;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace selvino.Tests
{
    /// <summary>
    /// The driver app (J42-J51). Each test has its own booking API stand-in, as the server's drivers,
    /// shifts and orders are what the tests change.
    /// </summary>
    public class DriverTests
    {
        /// <summary>
        /// The package name under which the session starts the driver brand.
        /// </summary>
        private const string DriverApp = "no.melmetia.norviriadriver";
        /// <summary>
        /// The texts the app shows for the two legs that PlaceOrder sends, compared with
        /// instruction addresses and labels.
        /// </summary>
        private const string Pickup = "Karl Johans gate 1, 0154 Oslo";
        private const string Destination = "Storgata 33, 0184 Oslo";

        private static string Text(string key) => LocalizationHelper.GetLocalizedString(key);

        [Fact]
        public void DriverChoosesShiftAndCarAndIsOnDuty()
        {
            using var server = new BookingApiServer();
            using var phone = new PhoneSession(server, DriverApp);
            // SignIn leaves the phone on shift selection with its lists loaded.
            SignIn(phone, "90000001");
            // Rows are tapped by the text they show: a slot's opening hours, then a car's make and
            // model.
            TapRow(phone, "Mon-Fri 15:00-23:00");
            TapRow(phone, "Tesla Model Y");
            phone.Tap(Text("Next"));
            var dashboard = WaitUntilOnDuty(phone);
            Assert.Equal("Oslo sentrum", dashboard.SelectedService);
            Assert.Equal("Tesla Model Y (EV54321)", dashboard.SelectedCar);
            // Going on duty starts DriverInstructionJob;
            // OffDutyWithoutOrdersLeavesForShiftSelection checks that it stops again.
            Assert.True(JobHelper.IsJobRunning("DriverInstructionJob"));
            // IsShown keeps a label in a hidden part of the page from passing.
            Assert.Contains(phone.Elements().OfType<Label>(), l => l.Text == Text("Label_NoInstructions") && IsShown(l));
        }

        [Fact]
        public void ShiftAndCarInUseByAnotherDriverCannotBeChosen()
        {
            using var server = new BookingApiServer();
            // The other driver, on another phone, has taken Gardermoen's shift and the Vito.
            new OtherPhone(server, "90000001").TakeShift("0f000000-0000-0000-0000-000000000002", "1a000000-0000-0000-0000-000000000003", "1b000000-0000-0000-0000-000000000003");
            using var phone = new PhoneSession(server, DriverApp);
            SignIn(phone, "90000002");
            // Shown searches list cells too, which is where the In use marks are.
            Assert.Contains(Shown(phone).OfType<Label>(), l => l.Text == "In use");
            // The taken slot is tapped anyway; Next then has to ask for a shift, so the taken slot
            // did not count as chosen.
            TapRow(phone, "Every day 05:00-13:00");
            phone.Tap(Text("Next"));
            // Dialogs.Last is the dialog the Next tap just raised.
            Assert.Equal(Text("ChooseAShift"), Phone.Dialogs.Last().Message);
            TapRow(phone, "Mon-Fri 15:00-23:00");
            TapRow(phone, "Mercedes-Benz Vito");
            phone.Tap(Text("Next"));
            Assert.Equal(Text("ChooseAVehicle"), Phone.Dialogs.Last().Message);
            // After both refusals the driver is still choosing.
            Assert.IsType<DriverSelectServicePage>(phone.Page);
        }

        [Fact]
        public void NewOrderIsListedWithASoundItsDelayGrowsAndPassengerCancellationIsAlerted()
        {
            // The pickup is due as soon as the order is placed, so it is late from then on.
            using var server = new BookingApiServer("--AssignSeconds", "0", "--DriveToPickupSeconds", "0");
            using var phone = new PhoneSession(server, DriverApp);
            var dashboard = OnDuty(phone, "90000001");
            var rider = new OtherPhone(server, "41234567");
            // The play count before the order, so only a sound played for it counts.
            var plays = Player.PlayCount;

            var order = rider.PlaceOrder();
            // Poll runs the check-in at once instead of waiting for the job's next run.
            Poll(phone);
            phone.WaitFor(() => dashboard.ExpandableDriverInstructions.Count == 2, "the pickup and the drop-off");
            Assert.Equal(new[] { Pickup, Destination }, dashboard.ExpandableDriverInstructions.Select(g => g.Address.SuperFriendlyName));
            Assert.Contains(phone.Elements().OfType<Label>(), l => l.Text == Pickup);
            Assert.True(Player.PlayCount > plays, "no sound for the new order");
            // The sound loaded is the BellChime1 resource, compared byte for byte.
            Assert.Equal(Resource("BellChime1"), Player.LoadedBytes);
            // The first stop is the next one: selected, with the route to it and its pin on the map.
            var first = dashboard.ExpandableDriverInstructions[0].DriverInstructions[0];
            Assert.True(first.IsSelected);
            var map = phone.Elements().OfType<MapView>().Single();
            // The route layer's id has a varying suffix, so only its prefix is matched; the pin
            // layer is named after the selected instruction's id.
            Assert.Contains(map.Layers, l => l.Id.StartsWith("driverRoute-"));
            Assert.Contains(map.Layers, l => l.Id == $"pickup-{first.Id}-layer");

            // A delay grown by more than 10 seconds is taken over without rebuilding the list.
            var group = dashboard.ExpandableDriverInstructions[0];
            // late is the delay at the first check-in; waiting 11 seconds has to raise it by more
            // than 10.
            var late = group.DriverInstructions[0].Delay;
            // 11 seconds leaves one second beyond the 10-second growth the assertion below needs.
            var later = DateTime.UtcNow.AddSeconds(11);
            phone.WaitFor(() => DateTime.UtcNow > later, "the pickup to be later still");
            Poll(phone);
            // Same, not Equal: the group object is kept, so the list was updated in place rather
            // than rebuilt.
            Assert.Same(group, dashboard.ExpandableDriverInstructions[0]);
            Assert.True(group.DriverInstructions[0].Delay > late + TimeSpan.FromSeconds(10), "the delay stayed " + group.DriverInstructions[0].Delay);
            Assert.True(group.HasDelay);
            // The delay is only some seconds here, and with it the label reads 00:00.
            Assert.Contains(phone.Elements().OfType<Label>(), l => l.Text == Text("Label_Delay") + ": 00:00" && IsShown(l));

            rider.Cancel(order.Id);
            Poll(phone);
            phone.WaitFor(() => dashboard.ExpandableDriverInstructions.Count == 0, "the cancelled order to leave the list");
            // The message is the pickup address, a colon and the booking number in parentheses.
            Assert.Contains(Phone.Dialogs, d => d.Title == Text("Label_UserCancelledOrder") && d.Message == Pickup + " : (" + order.BookingNumber + ")");
        }

        [Fact]
        public void OrdersChangingBetweenCheckInsAreListedAndTheNextStopStaysSelected()
        {
            using var server = new BookingApiServer();
            using var phone = new PhoneSession(server, DriverApp);
            var dashboard = OnDuty(phone, "90000001");
            var rider = new OtherPhone(server, "41234567");
            var cancelled = rider.PlaceOrder();
            // WaitForInstructions leaves the first order's pickup and drop-off listed.
            WaitForInstructions(phone, dashboard);

            // Between two check-ins the passenger cancels and books again: as many stops, another order.
            rider.Cancel(cancelled.Id);
            var order = rider.PlaceOrder();
            // A single check-in sees both changes; the count stays two, so the booking numbers
            // show the list took the new order.
            Poll(phone);
            Assert.Equal(new[] { order.BookingNumber, order.BookingNumber }, dashboard.ExpandableDriverInstructions.SelectMany(g => g.DriverInstructions).Select(i => i.BookingNumber));
            Assert.Contains(Phone.Dialogs, d => d.Title == Text("Label_UserCancelledOrder") && d.Message == Pickup + " : (" + cancelled.BookingNumber + ")");

            // Another order comes; the next stop stays selected.
            rider.PlaceOrder();
            Poll(phone);
            // Two orders, each with a pickup and a drop-off.
            Assert.Equal(4, dashboard.ExpandableDriverInstructions.SelectMany(g => g.DriverInstructions).Count());
            var next = dashboard.ExpandableDriverInstructions[0].DriverInstructions[0];
            // The order that was first stays first and keeps the selection, the same object as the
            // dashboard's SelectedInstruction.
            Assert.Equal(order.BookingNumber, next.BookingNumber);
            Assert.True(next.IsSelected);
            Assert.Same(next, dashboard.SelectedInstruction);

            // So it does once the driver has dropped the other passenger off.
            var other = dashboard.ExpandableDriverInstructions.Last(g => g.DriverInstructions[0].BookingNumber != order.BookingNumber);
            // The last group not belonging to order is one of the third order's stops; it is
            // expanded and finished with FinishAll.
            TapRow(phone, other);
            TapIn(phone, RowOf(phone, other), Text("Label_FinishAll"));
            // SentUpdates waits for the batch to go and the list to reload; Run then drains what
            // the reload queued.
            SentUpdates(phone, dashboard);
            phone.Run();
            // The count falls from four to two, so the whole third order left the list and the
            // remaining first stop is selected.
            Assert.Equal(2, dashboard.ExpandableDriverInstructions.SelectMany(g => g.DriverInstructions).Count());
            Assert.True(dashboard.ExpandableDriverInstructions[0].DriverInstructions[0].IsSelected);
        }

        [Fact]
        public void DriverPicksUpAndDropsOffAndSeesTheStopsInHistory()
        {
            using var server = new BookingApiServer();
            using var phone = new PhoneSession(server, DriverApp);
            var dashboard = OnDuty(phone, "90000001");
            var rider = new OtherPhone(server, "41234567");
            var order = rider.PlaceOrder();
            WaitForInstructions(phone, dashboard);

            // Taps within a few seconds of each other are sent together, in order.
            var pickup = Open(phone, dashboard, 0);
            // PickUp only queues the update: IsUpdatingInstruction marks it as waiting to be sent.
            TapIn(phone, RowOf(phone, pickup), Text("Label_PickUp"));
            Assert.True(pickup.IsUpdatingInstruction);
            var dropoff = dashboard.ExpandableDriverInstructions[1];
            // Expanding the drop-off group shows its FinishAll button.
            TapRow(phone, dropoff);
            TapIn(phone, RowOf(phone, dropoff), Text("Label_FinishAll"));
            Assert.True(dropoff.IsUpdatingExpandable);
            // Waits for the queued pickup and drop-off to be sent and the list to be reloaded.
            SentUpdates(phone, dashboard);
            Assert.Empty(dashboard.ExpandableDriverInstructions);
            // The server's status is read through OtherPhone, as the rider would see it.
            Assert.Equal("Finished", rider.OrderStatus(order.Id));

            phone.Tap(Text("Label_History"));
            Assert.False(dashboard.IsInstructionsVisible);
            var history = dashboard.DriverInstructionHistory;
            // A header row per stop, each followed by its instruction.
            Assert.Equal(4, history.Count);
            // OrderBy on a bool puts false first, so the destination comes before the pickup
            // whatever the history's own order; only the address rows are compared.
            Assert.Equal(new[] { Destination, Pickup }, history.Where(i => i.DriverInstructionTemplate == DriverInstructionTemplate.Address).Select(i => i.Address.SuperFriendlyName).OrderBy(a => a == Pickup));
            // Rows 1 and 3 are the instruction rows after each header, both for this order.
            Assert.All(new[] { history[1], history[3] }, i => Assert.Equal((DriverInstructionTemplate.InstructionHistory, order.BookingNumber), (i.DriverInstructionTemplate, i.BookingNumber)));
            Assert.Contains(phone.Elements().OfType<Label>(), l => l.Text == Destination && IsShown(l));
            phone.Tap(Text("Label_Instructions"));
            Assert.False(dashboard.IsInstructionHistoryVisible);
        }

        [Fact]
        public void UndoAndADeclinedNoShowSendNothing()
        {
            using var server = new BookingApiServer();
            using var phone = new PhoneSession(server, DriverApp);
            var dashboard = OnDuty(phone, "90000001");
            var rider = new OtherPhone(server, "41234567");
            var order = rider.PlaceOrder();
            WaitForInstructions(phone, dashboard);

            var pickup = Open(phone, dashboard, 0);
            TapIn(phone, RowOf(phone, pickup), Text("Label_PickUp"));
            // Undo, tapped in the same row, takes the queued pickup back.
            TapIn(phone, RowOf(phone, pickup), Text("Label_Undo"));
            Assert.False(pickup.IsUpdatingInstruction);
            // Cancel declines the no-show question that the NoShow tap asks.
            Phone.DialogAnswers.Enqueue(Text("Cancel"));
            TapIn(phone, RowOf(phone, pickup), Text("Label_NoShow"));
            Assert.Equal(Text("Label_NoShowOrder"), Phone.Dialogs.Last().Message);
            Assert.False(pickup.IsUpdatingInstruction);

            var sendAt = DateTime.UtcNow.AddSeconds(4.5);
            phone.WaitFor(() => DateTime.UtcNow > sendAt, "the time the pickup would have been sent");
            // Past that time a status still Assigned and both instructions still listed show that
            // nothing was sent.
            Assert.Equal("Assigned", rider.OrderStatus(order.Id));
            Assert.Equal(2, dashboard.ExpandableDriverInstructions.Count);
        }

        [Fact]
        public void SelectedInstructionShowsTheRouteAndOpensNavigationAndTheDialler()
        {
            using var server = new BookingApiServer();
            using var phone = new PhoneSession(server, DriverApp);
            var dashboard = OnDuty(phone, "90000001");
            new OtherPhone(server, "41234567").PlaceOrder();
            WaitForInstructions(phone, dashboard);

            // Index 1 is the drop-off group of the single order.
            var dropoff = dashboard.ExpandableDriverInstructions[1];
            TapRow(phone, dropoff);
            var instruction = dropoff.DriverInstructions[0];
            TapRow(phone, instruction);
            Assert.True(instruction.IsSelected);
            Assert.Same(instruction, dashboard.SelectedInstruction);
            // 0.35 km from the phone (59.9139,10.7522) at 40 km/h.
            phone.WaitFor(() => dashboard.EstimatedDurationToNextInstructionStep == "1 " + Text("Format_Minutes"), "the time to the stop");
            var map = phone.Elements().OfType<MapView>().Single();
            Assert.Single(map.Layers, l => l.Id.StartsWith("driverRoute-"));
            // Of the pin layers only the selected drop-off's is drawn.
            Assert.Equal(new[] { $"dropoff-{instruction.Id}-layer" }, map.Layers.Select(l => l.Id).Where(id => id.StartsWith("pickup-") || id.StartsWith("dropoff-")));

            TapIn(phone, RowOf(phone, instruction), Text("Label_Navigate"));
            var navigation = Phone.StartedActivities.Last();
            // The navigation target is the drop-off's coordinates as PlaceOrder sent them for the
            // second leg.
            Assert.Equal("google.navigation:q=59.9165,10.7555", navigation.Data.ToString());
            // The intent is aimed at the maps app's package.
            Assert.Equal("com.google.android.apps.maps", navigation.Package);

            TapIn(phone, RowOf(phone, instruction), Text("Label_CallPassenger"));
            var dial = Phone.StartedActivities.Last();
            Assert.Equal(Android.Content.Intent.ActionDial, dial.Action);
            // The rider's number is +47 followed by the number OtherPhone signed in with, its plus
            // sign escaped as %2B in the tel URI.
            Assert.Equal("tel:%2B4741234567", dial.Data.ToString());
        }

        [Fact]
        public void OffDutyWithoutOrdersLeavesForShiftSelection()
        {
            using var server = new BookingApiServer();
            using var phone = new PhoneSession(server, DriverApp);
            OnDuty(phone, "90000001");
            // Yes answers the UpdateStatusQuestion confirmation that GoOffDuty raises.
            Phone.DialogAnswers.Enqueue(Text("Label_Yes"));
            // Options opens the popup with the status actions; TapInPopup searches the top popup.
            phone.Tap(Text("Label_Options"));
            TapInPopup(phone, Text("GoOffDuty"));
            Assert.Equal(Text("UpdateStatusQuestion"), Phone.Dialogs.Last().Message);
            var select = phone.WaitForPage<DriverSelectServicePage, DriverSelectServiceViewModel>();
            Assert.Equal(DriverStatus.OffDuty, SharedApp.CurrentDriverStatuses.CurrentStatus);
            Assert.Empty(PopupNavigation.Instance.PopupStack);
            Assert.False(JobHelper.IsJobRunning("DriverInstructionJob"));
            // The server let the shift and the car go.
            phone.WaitFor(() => select.ServiceList != null, "the shifts");
            // Every slot of every service is free again.
            Assert.All(select.ServiceList.SelectMany(g => g).SelectMany(s => s.Slots), s => Assert.True(s.IsAvailable));
        }

        [Fact]
        public void OffDutyDuringAnOrderWaitsUntilTheDriverHasFinishedIt()
        {
            using var server = new BookingApiServer();
            using var phone = new PhoneSession(server, DriverApp);
            var dashboard = OnDuty(phone, "90000001");
            var rider = new OtherPhone(server, "41234567");
            var order = rider.PlaceOrder();
            WaitForInstructions(phone, dashboard);

            Phone.DialogAnswers.Enqueue(Text("Label_Yes"));
            phone.Tap(Text("Label_Options"));
            TapInPopup(phone, Text("GoOffDuty"));
            // With an order under way the request is only taken: a RequestedStatusReceived dialog
            // confirms it.
            phone.WaitFor(() => Phone.Dialogs.Any(d => d.Title == Text("RequestedStatusReceived")), "the request to be confirmed");
            // The current status stays OnDuty while OffDuty is recorded as requested, and a label
            // shows it as (OffDuty).
            Assert.Equal((DriverStatus.OnDuty, DriverStatus.OffDuty), (dashboard.CurrentStatus, dashboard.RequestedStatus));
            Assert.Contains(phone.Elements().OfType<Label>(), l => l.Text == "(OffDuty)" && IsShown(l));
            Assert.True(JobHelper.IsJobRunning("DriverInstructionJob"));

            // The passenger does not show up; with the order over, the driver goes off duty.
            Phone.DialogAnswers.Enqueue(Text("OK"));
            // OK answers the no-show question; the no-show ends the only order, after which the
            // pending request takes effect.
            TapIn(phone, RowOf(phone, Open(phone, dashboard, 0)), Text("Label_NoShow"));
            phone.WaitForPage<DriverSelectServicePage, DriverSelectServiceViewModel>();
            Assert.Equal("NoShow", rider.OrderStatus(order.Id));
            Assert.Equal(DriverStatus.OffDuty, SharedApp.CurrentDriverStatuses.CurrentStatus);

            // Logged out and in again, the driver stays on duty.
            ((IMenuItemController)phone.Page.ToolbarItems.Single(i => i.Text == Text("Label_LogOut"))).Activate();
            phone.WaitForPage<MainPage, MainPageViewModel>();
            OnDuty(phone, "90000001");
            // One check-in after getting back on duty has to leave the page and the status alone.
            Poll(phone);
            Assert.IsType<DriverDashboardPage>(phone.Page);
            Assert.Equal(DriverStatus.OnDuty, SharedApp.CurrentDriverStatuses.CurrentStatus);
        }

        [Fact]
        public void DriverGoesOnABreakAndBackOnDuty()
        {
            using var server = new BookingApiServer();
            using var phone = new PhoneSession(server, DriverApp);
            var dashboard = OnDuty(phone, "90000001");
            Phone.DialogAnswers.Enqueue(Text("Label_Yes"));
            phone.Tap(Text("Label_Options"));
            TapInPopup(phone, Text("GoOnOffBreak"));
            // The status changes only after the confirmation has been handled, so it is awaited
            // rather than read at once.
            phone.WaitFor(() => dashboard.CurrentStatus == DriverStatus.OnBreak, "the break");
            Assert.Empty(PopupNavigation.Instance.PopupStack);
            // The status label shows the enum name as its text.
            Assert.Contains(phone.Elements().OfType<Label>(), l => l.Text == nameof(DriverStatus.OnBreak) && IsShown(l));
            // No order comes to a driver on a break, and the check-ins leave the break as it is.
            new OtherPhone(server, "41234567").PlaceOrder();
            // Poll runs the check-in once; neither an instruction nor a RequestedStatusReceived
            // dialog may come of it.
            Poll(phone);
            Assert.Empty(dashboard.ExpandableDriverInstructions);
            Assert.DoesNotContain(Phone.Dialogs, d => d.Title == Text("RequestedStatusReceived"));

            Phone.DialogAnswers.Enqueue(Text("Label_Yes"));
            phone.Tap(Text("Label_Options"));
            // The same action takes the driver off the break again.
            TapInPopup(phone, Text("GoOnOffBreak"));
            WaitUntilOnDuty(phone);
            Assert.Empty(PopupNavigation.Instance.PopupStack);
        }

        [Fact]
        public void PositionIsReportedAndTheShieldShowsItWorks()
        {
            using var server = new BookingApiServer();
            // A fresh phone has not reported yet; an earlier app in this test process may have left its report timer running.
            using var phone = new PhoneSession(server, DriverApp, _ =>
            {
                GeoLocatorHelper.StopReportingPosition();
                GeoLocatorHelper.LastReportedPositionAtLabel = null;
            });
            var dashboard = OnDuty(phone, "90000001");
            // LastReportedPositionAtLabel was cleared before start, so a value here comes from
            // this session's report.
            phone.WaitFor(() => GeoLocatorHelper.LastReportedPositionAtLabel != null, "the first position report");
            var rider = new OtherPhone(server, "41234567");
            var order = rider.PlaceOrder();
            // The rider's car is where the driver's phone reported it (the stand-in phone is at 59.9139,10.7522).
            Assert.Equal((59.9139, 10.7522), rider.CarPosition(order.Id));
            phone.WaitFor(() => dashboard.IsErrorShield_OkVisible, "the shield to turn green", 10);

            // The shield is the first Grid with a gesture recognizer; tapping it raises the Status
            // dialog.
            Tap(phone, phone.Elements().OfType<Grid>().First(g => g.GestureRecognizers.Any()));
            var status = Phone.Dialogs.Last();
            Assert.Equal(Text("Status"), status.Title);
            // The message is built from localized parts and the same time label awaited above.
            Assert.Equal(Text("InstructionsGetLabel") + " " + Text("Active") + ", " + Text("ReportedPositionAt") + " " + GeoLocatorHelper.LastReportedPositionAtLabel, status.Message);
        }

        [Fact]
        public void DriverChoosesTheSoundForNewOrders()
        {
            using var server = new BookingApiServer();
            using var phone = new PhoneSession(server, DriverApp);
            var dashboard = OnDuty(phone, "90000001");
            phone.Tap(Text("Label_Options"));
            TapInPopup(phone, Text("Label_ShowSoundOption"));
            var popup = Assert.IsType<SoundOptions>(PopupNavigation.Instance.PopupStack.Single());
            Assert.Equal(11, phone.Elements(popup).OfType<Button>().Count());

            var plays = Player.PlayCount;
            // The Ring button's parent is its row; the first view there with a gesture plays the
            // preview.
            var ring = phone.Elements(popup).OfType<Button>().Single(b => b.Text == "Ring").Parent;
            Tap(phone, phone.Elements(ring).OfType<View>().First(v => v.GestureRecognizers.Any()));
            // Exactly one play for the preview tap, with the Ring resource loaded.
            Assert.Equal(plays + 1, Player.PlayCount);
            Assert.Equal(Resource("Ring"), Player.LoadedBytes);

            // Tapping the sound's button chooses it and closes the popup.
            TapInPopup(phone, "Metal chime");
            Assert.Empty(PopupNavigation.Instance.PopupStack);
            // The preference holds the full resource name, in the same pattern Resource builds.
            Assert.Equal("selvino.Resources.InstructionSounds.MetalChime.wav", Preferences.Get("InstructionSound", null));

            new OtherPhone(server, "41234567").PlaceOrder();
            WaitForInstructions(phone, dashboard);
            // The new order's sound is the one chosen, compared byte for byte.
            Assert.Equal(Resource("MetalChime"), Player.LoadedBytes);
        }

        [Fact]
        public void MenuShowsTheDriverAndLogOutReturnsToTheStart()
        {
            using var server = new BookingApiServer();
            using var phone = new PhoneSession(server, DriverApp);
            OnDuty(phone, "90000001");
            // The first ImageButton opens the menu; its command runs directly and Run lets the
            // page present the master.
            phone.Elements().OfType<ImageButton>().First().Command.Execute(null);
            phone.Run();
            var menu = (NorviriaMasterDetailPage)Application.Current.MainPage;
            Assert.True(menu.IsPresented);
            Assert.Contains(phone.Elements(menu.Master).OfType<Label>(), l => l.Text == "Ola Nordmann");
            // The version label is the localized prefix and SharedApp.AppVersion.
            Assert.Contains(phone.Elements(menu.Master).OfType<Label>(), l => l.Text == Text("Label_Version") + " " + SharedApp.AppVersion);
            // The menu is closed again before the options are used.
            menu.IsPresented = false;
            phone.Run();

            // Logging out is offered where a shift is chosen, so off duty first.
            Phone.DialogAnswers.Enqueue(Text("Label_Yes"));
            phone.Tap(Text("Label_Options"));
            TapInPopup(phone, Text("GoOffDuty"));
            phone.WaitForPage<DriverSelectServicePage, DriverSelectServiceViewModel>();
            ((IMenuItemController)phone.Page.ToolbarItems.Single(i => i.Text == Text("Label_LogOut"))).Activate();
            phone.WaitForPage<MainPage, MainPageViewModel>();
            // SharedApp.User can still be set when the page has changed, so it is awaited on its
            // own.
            phone.WaitFor(() => SharedApp.User == null, "the user to be forgotten");
            Assert.Null(Preferences.Get("AccessToken", null));
        }

        /// <summary>
        /// The driver app opens on the dashboard, which sends a new phone to sign in; after the SMS
        /// code the dashboard sends a driver without a shift to choose one.
        /// </summary>
        private static DriverSelectServiceViewModel SignIn(PhoneSession phone, string number)
        {
            phone.SignInWithSms(number);
            var select = phone.WaitForPage<DriverSelectServicePage, DriverSelectServiceViewModel>();
            // VehicleList being set is taken as both lists being loaded; OnDuty reads ServiceList
            // right after.
            phone.WaitFor(() => select.VehicleList != null, "the shifts and cars");
            return select;
        }

        /// <summary>
        /// Signs in and takes the first free shift and car.
        /// </summary>
        private static DriverDashboardPageViewModel OnDuty(PhoneSession phone, string number)
        {
            var select = SignIn(phone, number);
            // ServiceList is grouped: each group holds services and each service its Slots; the
            // first free slot is tapped by its opening hours text, and TapRow takes the first
            // label with that text.
            TapRow(phone, select.ServiceList.SelectMany(g => g).SelectMany(s => s.Slots).First(s => s.IsAvailable).OpeningHoursSummary);
            TapRow(phone, select.VehicleList.First(v => v.IsAvailable).MakeAndModel);
            phone.Tap(Text("Next"));
            return WaitUntilOnDuty(phone);
        }

        private static DriverDashboardPageViewModel WaitUntilOnDuty(PhoneSession phone)
        {
            var dashboard = phone.WaitForPage<DriverDashboardPage, DriverDashboardPageViewModel>();
            // IsLoading has to be false as well, so the test never acts while the dashboard still
            // loads.
            phone.WaitFor(() => dashboard.CurrentStatus == DriverStatus.OnDuty && !dashboard.IsLoading, "the driver to be on duty");
            // The status label shows the enum name; it is checked without IsShown.
            Assert.Contains(phone.Elements().OfType<Label>(), l => l.Text == nameof(DriverStatus.OnDuty));
            return dashboard;
        }

        /// <summary>
        /// The check-in lists the order's pickup and drop-off on the dashboard.
        /// </summary>
        private static void WaitForInstructions(PhoneSession phone, DriverDashboardPageViewModel dashboard)
        {
            Poll(phone);
            // Two instructions are the pickup and the drop-off of a single order.
            phone.WaitFor(() => dashboard.ExpandableDriverInstructions.Count == 2, "the instructions");
        }

        private static void Poll(PhoneSession phone)
        {
            var done = false;
            // The check-in runs on the app's main thread; done turns true when it finishes, and
            // Run then handles what it left queued.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await DriverDashboardPageViewModel.NorviriaCheckInService.UpdateDriverInstructionsCheckin();
                done = true;
            });
            phone.WaitFor(() => done, "the instruction check-in");
            phone.Run();
        }

        /// <summary>
        /// Waits while the queued instruction updates are sent (the busy indicator shows) and the list reloads.
        /// </summary>
        private static void SentUpdates(PhoneSession phone, DriverDashboardPageViewModel dashboard)
        {
            // The first wait has to see the flag set, so this is called while the batch is still
            // pending; the second waits until sending and reloading have ended.
            phone.WaitFor(() => dashboard.IsUpdatingInstructions, "the updates to be sent");
            phone.WaitFor(() => !dashboard.IsUpdatingInstructions, "the instructions to reload");
        }

        /// <summary>
        /// Expands the group at the index and selects its first instruction.
        /// </summary>
        private static DriverInstruction Open(PhoneSession phone, DriverDashboardPageViewModel dashboard, int index)
        {
            var group = dashboard.ExpandableDriverInstructions[index];
            // Tapping the group expands it, which shows the instruction rows the second tap needs.
            TapRow(phone, group);
            var instruction = group.DriverInstructions[0];
            TapRow(phone, instruction);
            Assert.True(instruction.IsSelected);
            return instruction;
        }

        /// <summary>
        /// The process-wide player, cast to the implementation whose PlayCount and LoadedBytes the
        /// tests read.
        /// </summary>
        private static SimpleAudioPlayerImplementation Player => (SimpleAudioPlayerImplementation)CrossSimpleAudioPlayer.Current;

        private static byte[] Resource(string sound)
        {
            // Reads the sound embedded in the app's assembly under the name pattern the app stores
            // in preferences; an unknown name gives a null stream, and CopyTo then throws.
            using var stream = typeof(selvino.Core.App).Assembly.GetManifestResourceStream("selvino.Resources.InstructionSounds." + sound + ".wav");
            using var bytes = new System.IO.MemoryStream();
            stream.CopyTo(bytes);
            return bytes.ToArray();
        }

        /// <summary>
        /// Everything shown, the rows of list views included.
        /// </summary>
        private static IEnumerable<Element> Shown(PhoneSession phone, Element root = null)
        {
            // Each element is given before the cells of a list view in it.
            foreach (var element in phone.Elements(root))
            {
                yield return element;
                if (element is ListView list)
                {
                    ITemplatedItemsList<Cell> items = list.TemplatedItems;
                    // Grouped lists keep their cells under groups, so each group is flattened;
                    // ungrouped lists give their cells directly.
                    var cells = list.IsGroupingEnabled ? Enumerable.Range(0, items.Count).SelectMany(i => items.GetGroup(i)) : items;
                    foreach (var cell in cells)
                    {
                        yield return cell;
                        // A cell's own views are walked the same way, so lists inside cells are
                        // searched too.
                        foreach (var child in Shown(phone, cell))
                            yield return child;
                    }
                }
            }
        }

        private static IEnumerable<Element> AncestorsAndSelf(Element element)
        {
            // The Page itself is excluded, and the walk also ends at a null parent.
            for (var e = element; e != null && !(e is Page); e = e.Parent)
                yield return e;
        }

        /// <summary>
        /// Elements that are not VisualElements, such as cells, pass; a label inside an invisible
        /// layout fails even when its own IsVisible is true.
        /// </summary>
        private static bool IsShown(Element element) => AncestorsAndSelf(element).All(e => !(e is VisualElement v) || v.IsVisible);

        private static void Tap(PhoneSession phone, View view)
        {
            // Only the first TapGestureRecognizer runs, with its own CommandParameter.
            var tap = view.GestureRecognizers.OfType<TapGestureRecognizer>().First();
            tap.Command.Execute(tap.CommandParameter);
            phone.Run();
        }

        /// <summary>
        /// Taps the row showing the text.
        /// </summary>
        private static void TapRow(PhoneSession phone, string text)
        {
            // Shown includes list cells, where most rows are; the label has to be shown itself as
            // well.
            var label = Shown(phone).OfType<Label>().FirstOrDefault(l => l.Text == text && IsShown(l));
            Assert.True(label != null, "No row '" + text + "' on " + phone.Page.GetType().Name);
            // The label usually has no gesture; the nearest view from it upward that has one is
            // tapped, never beyond the page.
            Tap(phone, (View)AncestorsAndSelf(label).First(e => e is View v && v.GestureRecognizers.Any()));
        }

        /// <summary>
        /// Taps the row of the item shown.
        /// </summary>
        private static void TapRow(PhoneSession phone, object item)
        {
            // BindingContext and item are compared as objects, so this is reference equality: the
            // view has to be bound to that very instance from the view model.
            Tap(phone, Shown(phone).OfType<View>().First(v => v.BindingContext == item && IsShown(v) && v.GestureRecognizers.Any()));
        }

        /// <summary>
        /// The outermost view shown for the item.
        /// </summary>
        private static View RowOf(PhoneSession phone, object item)
        {
            // Unlike TapRow no gesture is needed, as this only gives the root in which TapIn looks
            // for buttons.
            return Shown(phone).OfType<View>().First(v => v.BindingContext == item && IsShown(v));
        }

        private static void TapIn(PhoneSession phone, Element root, string text)
        {
            // Hidden or disabled buttons are skipped.
            var button = phone.Elements(root).OfType<Button>().FirstOrDefault(b => b.Text == text && IsShown(b) && b.IsEnabled);
            // The failure lists the texts of the buttons that are shown, to tell a wrong text from
            // a missing button.
            Assert.True(button != null, "No button '" + text + "' shown: " + string.Join(", ", phone.Elements(root).OfType<Button>().Where(IsShown).Select(b => b.Text)));
            button.SendClicked();
            phone.Run();
        }

        private static void TapInPopup(PhoneSession phone, string text)
        {
            Assert.NotEmpty(PopupNavigation.Instance.PopupStack);
            // The last popup on the stack is the one on top.
            TapIn(phone, PopupNavigation.Instance.PopupStack.Last(), text);
        }

        /// <summary>
        /// Someone else's phone, signed in over HTTP: a rider placing and cancelling orders (the
        /// rider app's own tests drive that through its pages), or another driver.
        /// </summary>
        private sealed class OtherPhone
        {
            private readonly HttpClient http;

            public OtherPhone(BookingApiServer server, string number)
            {
                // Relative paths below resolve against BaseAddress, so orders becomes …/api/orders
                // when the address ends in /api/.
                http = new HttpClient { BaseAddress = new Uri(server.ApiAddress) };
                // Each OtherPhone registers a client of its own with a new id before asking for a
                // token.
                var client = new { ClientId = Guid.NewGuid(), ClientName = "rider", ClientSecret = "secret" };
                Send(HttpMethod.Post, "clients", client);
                // Asking for an SMS makes the server create a code for the number, read back
                // through SmsCodeFor as the password.
                Send(HttpMethod.Post, "oauth/sms", new { PhoneNumber = "+47" + number });
                // Password grant: the phone number is the user name and the SMS code the password.
                var token = http.PostAsync("oauth/token", new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    { "client_id", client.ClientId.ToString() },
                    { "client_secret", client.ClientSecret },
                    { "grant_type", "password" },
                    { "username", "+47" + number },
                    { "password", server.SmsCodeFor("+47" + number) }
                })).GetAwaiter().GetResult();
                token.EnsureSuccessStatusCode();
                // The bearer token is the access_token property of the reply.
                var accessToken = JsonDocument.Parse(token.Content.ReadAsStringAsync().GetAwaiter().GetResult()).RootElement.GetProperty("access_token").GetString();
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            }

            public (Guid Id, string BookingNumber) PlaceOrder()
            {
                // Two legs, pickup then destination, whose addresses are what Pickup and
                // Destination show in the app.
                var order = Send(HttpMethod.Post, "orders", new
                {
                    PassengerCount = 1,
                    CompanyId = new Guid("0c000000-0000-0000-0000-000000000001"),
                    PaymentMethod = 1,
                    Legs = new[]
                    {
                        new { Address = new { StreetName = "Karl Johans gate", HouseNumber = "1", ZipCode = "0154", City = "Oslo", Latitude = 59.9112, Longitude = 10.75 } },
                        new { Address = new { StreetName = "Storgata", HouseNumber = "33", ZipCode = "0184", City = "Oslo", Latitude = 59.9165, Longitude = 10.7555 } }
                    }
                });
                // The reply's Id is what Cancel, OrderStatus and CarPosition take, and
                // BookingNumber what the dialogs show.
                return (order.GetProperty("Id").GetGuid(), order.GetProperty("BookingNumber").GetString());
            }

            /// <summary>
            /// The arguments come as service, slot, vehicle, unlike the order in the query string.
            /// </summary>
            public void TakeShift(string serviceId, string slotId, string vehicleId) => Send(HttpMethod.Put, $"dispatcher/v1/driver/services/current?serviceId={serviceId}&vehicleId={vehicleId}&slotId={slotId}", null);

            public void Cancel(Guid id) => Send(HttpMethod.Put, $"orders/{id}/cancel", null);

            /// <summary>
            /// The status comes back as a name, such as Finished, Assigned or NoShow in these
            /// tests.
            /// </summary>
            public string OrderStatus(Guid id) => Send(HttpMethod.Get, $"orders/{id}", null).GetProperty("OrderStatus").GetString();

            public (double, double) CarPosition(Guid id)
            {
                var car = Send(HttpMethod.Get, $"orders/{id}/tracking", null);
                // Lat and Lng of the tracking reply, compared by the tests with the phone's
                // position.
                return (car.GetProperty("Lat").GetDouble(), car.GetProperty("Lng").GetDouble());
            }

            private JsonElement Send(HttpMethod method, string path, object body)
            {
                // A null body sends no content; any other goes out as UTF-8 JSON.
                var request = new HttpRequestMessage(method, path) { Content = body == null ? null : new StringContent(JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json") };
                var reply = http.SendAsync(request).GetAwaiter().GetResult();
                // Any status outside 2xx throws HttpRequestException, failing the test at the
                // refused request.
                reply.EnsureSuccessStatusCode();
                var text = reply.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                // An empty reply gives default, an Undefined JsonElement; Clone lets the element
                // outlive the JsonDocument it came from.
                return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
            }
        }
    }
}
