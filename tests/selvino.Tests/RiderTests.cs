/*
 * Drives the rider app from start to finish against a booking server fixture. Each test opens a
 * PhoneSession, signs a rider in by SMS and walks the screens as a user would: address search, map
 * picking, pickup time, offers, offer details, payment, the waiting room, rating, order history
 * and payment cards. The tests read the app's state from the root page view model, from the
 * section controller's stack of sections and from the elements the session reports as on screen.
 * The private helpers at the bottom build on each other in a fixed order: SignInRider leaves the
 * app on the map section, and ChooseTrip, ToOffers, ToOfferDetails and PlaceOrder each continue
 * from where the previous one stopped. Tests that need other server timings or settings start
 * their own BookingApiServer with command-line style arguments and dispose of it when the test
 * ends. Process-wide state (an environment variable, the default locale, the phone's installed
 * packages) is set for one test and restored in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Android.Content;
using Android.StandIn;
using Naxam.Controls.Forms;
using Naxam.Mapbox;
using Newtonsoft.Json;
using selvino.ViewModels;
using selvino.Views;
using selvino.Views.Sections;
using Shared.Droid.Renderers;
using Shared.Forms;
using Shared.Forms.Models;
using SharedForms.Controls;
using SharedForms.Events;
using SharedForms.Resources;
using SharedForms.Services;
using SharedForms.ViewModels;
using Xamarin.Forms;
using Xunit;

namespace selvino.Tests
{
    /// <summary>
    /// xUnit builds one BookingApiServer for the whole class and passes it to every test through
    /// the constructor. Because the server is shared, each test signs in with a phone number of its
    /// own.
    /// </summary>
    public class RiderTests : IClassFixture<BookingApiServer>
    {
        /// <summary>
        /// The class-wide server. Tests that need other settings build a separate server instead of
        /// changing this one.
        /// </summary>
        private readonly BookingApiServer server;

        public RiderTests(BookingApiServer server)
        {
            this.server = server;
        }

        /// <summary>
        /// Looks a resource key up through the app's LocalizationHelper, so buttons, placeholders
        /// and dialogs are found by the same text the screens show rather than by fixed words.
        /// </summary>
        private static string Text(string key) => LocalizationHelper.GetLocalizedString(key);

        [Fact]
        public void MapHomeScreenShowsTheRidersPlacesAndModes()
        {
            // The number belongs to a business's employee (Data/businesses.json), who has ridden before.
            using (var before = new PhoneSession(server))
            {
                // A first session places an order and is disposed before a second session signs in
                // with the same number, so the map home screen is seen by a rider who already has
                // a trip behind them.
                PlaceOrder(before, SignInRider(before, "90000010"));
            }
            using var phone = new PhoneSession(server);
            var root = SignInRider(phone, "90000010");
            // Nearby-place buttons carry an AddressViewModel as their command parameter, and only
            // shown ones count. The expected pair is the destination and the origin of the order
            // placed above, in that order, because Equal compares sequences item by item.
            var nearby = phone.Elements().OfType<Button>().Where(b => IsShown(b) && b.CommandParameter is AddressViewModel).Select(b => b.Text.Trim());
            Assert.Equal(new[] { "Operahuset", "Karl johans gate 1" }, nearby);
            var map = Map(phone);
            // The map is filled in asynchronously, so the test waits for the user-position source
            // and for at least one layer whose id starts with the car prefix instead of asserting
            // at once.
            phone.WaitFor(() => map.Sources.Any(s => s.Id == "user-position-source"), "the user's position on the map");
            phone.WaitFor(() => map.Layers.Any(l => l.Id.StartsWith("mapcar-")), "nearby cars on the map");
            Assert.True(root.IsBusinessOptionVisible);
            // The mode button is found by its string command parameter. Tapping it sets both the
            // view model's selection and the flag on SharedApp.User, and both are checked.
            TapButton(phone, b => b.CommandParameter as string == "Business");
            Assert.True(root.IsBusinessModeSelected);
            Assert.True(SharedApp.User.IsBusinessModeActive);
            // After switching to business mode, the origin search button is still offered.
            Assert.Contains(phone.Elements().OfType<Button>(), b => b.Text == Text("Label_SearchForOrigin"));
            // Asked for the business, Fjordby Taxi also bills the company.
            ToOfferDetails(phone, root, "Fjordby Taxi");
            // Equal is order-sensitive: in-car and Vipps come first, and company billing is added
            // last.
            Assert.Equal(new[] { "InCar", "Vipps", "CompanyBilling" }, PaymentOptions(phone));
        }

        [Fact]
        public void SearchedAddressesFillOriginAndDestination()
        {
            using var phone = new PhoneSession(server);
            var root = SignInRider(phone, "42000002");
            // SearchAddress taps the button, types the query, waits for a result with the given
            // title and taps its row, so the title passed must match the result's text after
            // trimming.
            SearchAddress(phone, Text("Label_SearchForOrigin"), "karl johans gate 1", "Karl johans gate 1");
            Assert.Equal("Karl johans gate 1", root.OrderViewModelParameters.OriginAddress.TitleLabel);
            // With only the origin chosen, the top section stays Map. The pickup-time section
            // appears only once the destination is set as well.
            Assert.Equal(Section.Map, TopSection());
            SearchAddress(phone, Text("Label_SearchForDestination"), "operahuset", "Operahuset");
            Assert.Equal("Operahuset", root.OrderViewModelParameters.DestinationAddress.TitleLabel.Trim());
            phone.WaitFor(() => TopSection() == Section.DateTimePicker, "the pickup time");
        }

        [Fact]
        public void StreetWithoutANumberAsksForTheHouseNumber()
        {
            using var phone = new PhoneSession(server);
            var root = SignInRider(phone, "42000022");
            phone.Tap(Text("Label_SearchForOrigin"));
            var search = phone.WaitForPage<AddressSearchPage, AddressSearchPageViewModel>();
            phone.Elements().OfType<SearchBar>().Single().Text = "storgata";
            // The query matches a street in two cities, so the count of 2 confirms the search
            // finished before a row is chosen by its detail text.
            phone.WaitFor(() => search.SearchResults.Count == 2, "Storgata in Oslo and Tromsø");
            var list = phone.Elements().OfType<ListView>().Single();
            var cell = list.TemplatedItems.OfType<TextCell>().Single(c => c.Detail.StartsWith("Oslo"));
            ((IListViewController)list).NotifyRowTapped(list.TemplatedItems.IndexOf(cell), cell);
            // Run lets the app handle the tap before the house number field is checked.
            phone.Run();
            // A street result without a number does not return to the map. A house number field
            // appears instead, and typing 33 starts a new search whose results include the
            // numbered address.
            Assert.True(search.IsHouseNumberEntryVisible);
            phone.Type(Text("Placeholder_HouseNumber"), "33");
            phone.WaitFor(() => search.SearchResults.Any(r => r.TitleLabel == "Storgata 33"), "Storgata 33");
            phone.Tap(Text("Label_Confirm"));
            // Confirming returns to the root page, and only then is the origin read from the order
            // parameters.
            phone.WaitForPage<RootPage, RootPageViewModel>();
            Assert.Equal("Storgata 33", root.OrderViewModelParameters.OriginAddress.TitleLabel);
        }

        [Fact]
        public void ZoneBrandRefusesAnAddressOutsideItsZones()
        {
            // The second argument is the app package name the phone runs as. It selects the
            // zone-based brand, which checks addresses against its zones.
            using var phone = new PhoneSession(server, "no.melmetia.welviza");
            var root = SignInRider(phone, "42000020");
            var toasts = new List<string>();
            // Toasts are published through the shared event aggregator, so the test collects their
            // texts in a list rather than reading them from the screen.
            SharedApp.EventAggregator.GetEvent<ToastMessageEvent>().Subscribe(e => toasts.Add(e.DisplayError));
            phone.Tap(Text("Label_SearchForOrigin"));
            var search = phone.WaitForPage<AddressSearchPage, AddressSearchPageViewModel>();
            phone.Elements().OfType<SearchBar>().Single().Text = "bragernes torg";
            phone.WaitFor(() => search.SearchResults.Count == 1, "the result");
            // The single result is picked through the view model's SelectedAddressItem property
            // rather than a row tap.
            search.SelectedAddressItem = search.SearchResults[0];
            phone.Run();
            // Exactly one toast, the zone error. The search page stays open and the origin has no
            // address.
            Assert.Equal(new[] { Text("Error_Address_Not_In_Valid_Zone") }, toasts);
            Assert.IsType<AddressSearchPage>(phone.Page);
            Assert.Null(root.OrderViewModelParameters.OriginAddress.Address);
        }

        [Fact]
        public void AddressUnderThePinBecomesTheOrigin()
        {
            // The rider stands at Storgata 33; the map opens there.
            using var phone = new PhoneSession(server, beforeStart: _ => Environment.SetEnvironmentVariable("SELVINO_POSITION", "59.9165,10.7555"));
            // The position variable is set in beforeStart, before the app first reads it.
            // Environment variables belong to the whole test process, so the finally block clears
            // it even when an assertion fails.
            try
            {
                var root = SignInRider(phone, "42000021");
                phone.Tap(Text("Label_SearchForOrigin"));
                phone.WaitForPage<AddressSearchPage, AddressSearchPageViewModel>();
                // Picking from the map leaves the search page and puts the ChooseFromMap section
                // on top of the root page.
                phone.Tap(Text("Label_PickFromMap"));
                phone.WaitForPage<RootPage, RootPageViewModel>();
                phone.WaitFor(() => TopSection() == Section.ChooseFromMap, "picking from the map");
                // The button under the pin first shows the address at the rider's position, which
                // shows that the position variable reached the app.
                phone.WaitFor(() => phone.Elements().OfType<Button>().Any(b => IsShown(b) && b.Text?.Trim() == "Storgata 33"), "the address where the rider stands");
                // The rider moves the map until Grensen 10 is under the pin.
                Map(phone).MoveCamera(new LatLng(59.9140, 10.7430));
                // The address for the new camera centre is looked up asynchronously, so the test
                // waits for the new title before tapping it.
                phone.WaitFor(() => phone.Elements().OfType<Button>().Any(b => IsShown(b) && b.Text?.Trim() == "Grensen 10"), "the address under the pin");
                TapButton(phone, b => IsShown(b) && b.Text?.Trim() == "Grensen 10");
                phone.WaitFor(() => TopSection() == Section.Map, "the map");
                Assert.Equal("Grensen 10", root.OrderViewModelParameters.OriginAddress.TitleLabel);
                // Once the origin is chosen, the map screen shows it as a visible button.
                Assert.Contains(phone.Elements().OfType<Button>(), b => IsShown(b) && b.Text == "Grensen 10");
            }
            finally
            {
                Environment.SetEnvironmentVariable("SELVINO_POSITION", null);
            }
        }

        [Fact]
        public void MapOpensOnTheServiceAreaWhereTheServiceSaysSo()
        {
            // The colon in the key reaches into the AppConfiguration section. With the setting
            // false, the app centres the map on the configured service area rather than on the
            // user's position.
            using var areaServer = new BookingApiServer("--AppConfiguration:UserPositionShouldOverrideDefaultLocation", "false");
            using var phone = new PhoneSession(areaServer);
            var root = SignInRider(phone, "42000022");
            // The middle of the area the server's configuration bounds.
            var middle = new LatLng((59.85 + 59.98) / 2, (10.65 + 10.85) / 2);
            // Worked numbers: (59.85 + 59.98) / 2 = 59.915 and (10.65 + 10.85) / 2 = 10.75. The
            // centre is compared with ==, so the map must land exactly on these doubles.
            phone.WaitFor(() => Map(phone).Center == middle, "the map on the service area");
            // The view model's pick-from-map centre must agree with the map's centre.
            Assert.Equal(middle, root.MapViewModel.PickFromMapCenter);
        }

        [Fact]
        public void TappedMeetingPointOfAZoneBrandBecomesTheOrigin()
        {
            using var phone = new PhoneSession(server, "no.melmetia.welviza");
            var root = SignInRider(phone, "42000019");
            var map = Map(phone);
            // Layer ids carry the zone's or meeting point's GUID between a prefix and "-layer".
            // Their presence shows that the brand drew its zone and its meeting points.
            Assert.Contains(map.Layers, l => l.Id == "zone-0e000000-0000-0000-0000-000000000001-layer");
            Assert.Contains(map.Layers, l => l.Id == "meetingpoint-0e000000-0000-0000-0000-000000000003-layer");
            // Inside the Nationaltheatret meeting point.
            map.Tap(new LatLng(59.9146, 10.7336), new Point(200, 400));
            phone.WaitFor(() => TopSection() == Section.ConfirmMeetingPoint, "the meeting point to confirm");
            // Run lets the confirm section lay out before its label is searched for.
            phone.Run();
            Assert.Contains(phone.Elements().OfType<Label>(), l => l.Text == "Nationaltheatret");
            phone.Tap(Text("Label_Confirm"));
            phone.WaitFor(() => TopSection() == Section.Map, "the map");
            var origin = root.OrderViewModelParameters.OriginAddress;
            Assert.True(origin.IsMeetingPoint);
            // A meeting-point origin keeps the meeting point's id in ZoneId and is flagged with
            // IsMeetingPoint.
            Assert.Equal(Guid.Parse("0e000000-0000-0000-0000-000000000003"), origin.ZoneId);
            // Oslo S, a meeting point of the same zone set, from the nearby meeting points.
            phone.Run();
            // A nearby meeting point is found by the ZoneId of its button's AddressViewModel.
            // Tapping it completes the trip, so the pickup-time section follows.
            TapButton(phone, b => b.CommandParameter is AddressViewModel a && a.ZoneId == Guid.Parse("0e000000-0000-0000-0000-000000000002"));
            phone.WaitFor(() => TopSection() == Section.DateTimePicker, "the pickup time");
        }

        [Fact]
        public void ChosenPickupTimeIsAskedForWithTheRoute()
        {
            // A phone with a 12-hour clock: the afternoon is chosen on the AM/PM wheel.
            var locale = Java.Util.Locale.Default;
            // Locale.Default is process-wide, so the old value is kept and restored in finally.
            // With en-US the picker shows a 12-hour clock and an AM/PM wheel.
            Java.Util.Locale.Default = new Java.Util.Locale("en", "US");
            try
            {
                using var phone = new PhoneSession(server);
                var root = SignInRider(phone, "42000003");
                ChooseTrip(phone);
                phone.WaitFor(() => Map(phone).Layers.Any(l => l.Id == "address-route-layer"), "the route on the map");
                // The wheels are the native NumberPicker children of the renderer's control. As
                // used below, child 0 is the day, 1 the hour, 2 the minute and 3 AM/PM.
                var wheels = ((DateTimePickerRenderer)Phone.RendererFor(phone.Elements().OfType<DateTimePickerControl>().Single())).Control;
                Android.Widget.NumberPicker Wheel(int i) => (Android.Widget.NumberPicker)wheels.GetChildAt(i);
                // Today and the 14 days the server lets a trip be booked ahead, clear of the phone's 24 dp status bar and 48 dp navigation bar.
                Assert.Equal(15, Wheel(0).DisplayedValues.Length);
                // The section's padding is checked as a Thickness of 24 at the top and 48 at the
                // bottom.
                Assert.Equal(new Thickness(0, 24, 0, 48), phone.Elements().OfType<DateTimePickerSection>().Single().Padding);
                Wheel(0).Value = 1; // tomorrow
                // A wheel's Value is an index into its DisplayedValues, so each wanted text is
                // turned into its index first. Together, 2, 30 and PM make 14:30.
                foreach (var (wheel, value) in new[] { (1, "2"), (2, "30"), (3, "PM") })
                    Wheel(wheel).Value = Array.IndexOf(Wheel(wheel).DisplayedValues, value);
                phone.Tap(Text("Label_Confirm"));
                phone.WaitFor(() => TopSection() == Section.Offers && root.SegmentedOfferListItems?.Count > 0, "the offers");
                // Tomorrow at 14:30 local time. Each offer's estimated pickup is passed through
                // ToLocalTime before it is compared with this value.
                var later = DateTime.Today.AddDays(1).AddHours(14).AddMinutes(30);
                Assert.Equal(later, root.OrderViewModelParameters.PickupTime);
                Assert.All(root.SegmentedOfferListItems, i => Assert.Equal(later, i.Offer.EstimatedPickup.ToLocalTime()));
            }
            finally
            {
                Java.Util.Locale.Default = locale;
            }
        }

        [Fact]
        public void PassengerCountIsAskedBeforeTheOffersWhereTheServiceSaysSo()
        {
            // This server asks the app to collect the passenger count before showing offers, which
            // adds the NumberOfPassengerPicker section after the time is confirmed.
            using var askingServer = new BookingApiServer("--AppConfiguration:AskForNumberOfPassengerBeforeOffer", "true");
            using var phone = new PhoneSession(askingServer);
            var root = SignInRider(phone, "42000004");
            ChooseTrip(phone);
            phone.Tap(Text("Label_Confirm"));
            phone.WaitFor(() => TopSection() == Section.NumberOfPassengerPicker, "the passenger count");
            // Run lets the passenger section lay out before its Stepper is looked up.
            phone.Run();
            // The Stepper's Value is set directly, as if the user had stepped it to six.
            phone.Elements().OfType<Stepper>().Single().Value = 6;
            phone.Tap(Text("Label_Confirm"));
            phone.WaitFor(() => TopSection() == Section.Offers && root.SegmentedOfferListItems?.Count > 0, "the offers");
            Assert.Equal(6, root.OrderViewModelParameters.NoOfPassengers);
            // The standard cars take four at most, the large ones six.
            Assert.All(ShownOffers(phone), i => Assert.Equal(OfferDataTemplate.Disabled, i.OfferDataTemplate));
            // Choosing the Large category leaves one offer, and it is active because those cars
            // seat six.
            TapView(phone, c => c is OfferCategory category && category.Name == "Large");
            Assert.Equal(OfferDataTemplate.Active, Assert.Single(ShownOffers(phone)).OfferDataTemplate);
        }

        [Fact]
        public void OffersArePricedPerCompanyAndSortedByCategory()
        {
            using var phone = new PhoneSession(server);
            var root = SignInRider(phone, "42000005");
            ToOffers(phone, root);
            // Categories appear in this fixed order, not alphabetically.
            Assert.Equal(new[] { "Standard", "Electric", "Large" }, root.ProductCategories.Select(c => c.Name));
            // The names are read from the list's cells, so only the offers of the selected
            // category count.
            Assert.Equal(new[] { "Fjordby Taxi", "Nordlys Drosje" }, ShownOffers(phone).Select(i => i.Offer.CompanyDetails.Name));
            // Nordlys Drosje takes no orders in the app.
            Assert.Equal(new[] { OfferDataTemplate.Active, OfferDataTemplate.Disabled }, ShownOffers(phone).Select(i => i.OfferDataTemplate));
            // The price label is a whole number followed by " NOK", with no decimals.
            Assert.Matches(@"^\d+ NOK$", ShownOffers(phone)[0].Offer.TotalPriceLabel.ToString());
            TapView(phone, c => c is OfferCategory category && category.Name == "Electric");
            // The category's description is shown once Electric is tapped.
            Assert.Equal("Electric cars", root.SelectedSegmentedOfferCategoryDescription);
            var electric = Assert.Single(ShownOffers(phone));
            Assert.Equal("Grønn Bil", electric.Offer.CompanyDetails.Name);
            // The one electric offer reports IsElectricVehicle.
            Assert.True(electric.IsElectricVehicle);
        }

        [Fact]
        public void OfferDetailsOfferTheCompanysPaymentsAndNotes()
        {
            using var phone = new PhoneSession(server);
            var root = SignInRider(phone, "42000006");
            ToOfferDetails(phone, root, "Fjordby Taxi");
            // The details show the chosen company's name as a label.
            Assert.Contains(phone.Elements().OfType<Label>(), l => l.Text == "Fjordby Taxi");
            // Fjordby Taxi is paid in the car, in the app or with Vipps.
            Assert.Equal(new[] { "InCar", "Vipps" }, PaymentOptions(phone));
            // The add-card button is offered even though this rider has no cards.
            Assert.Contains(phone.Elements().OfType<Button>(), b => IsShown(b) && b.Text == Text("Label_AddPaymentCard"));
            phone.Type(Text("Placeholder_CampaignCode"), "WELCOME20");
            phone.Type(Text("Placeholder_MessageToCar"), "Ring the bell");
            // Choosing in-car marks it as the offer's default payment option and clears the Vipps
            // default.
            TapPaymentOption(phone, "InCar");
            Assert.True(root.SelectedOrderViewModel.OfferViewModel.IsPayInCarDefaultPaymentOption);
            Assert.False(root.SelectedOrderViewModel.OfferViewModel.IsVippsDefaultPaymentOption);
            // Going back to the offers drops the campaign code and the message typed on the
            // details.
            root.NavigateBackCommand.Execute();
            phone.WaitFor(() => TopSection() == Section.Offers, "the offers");
            Assert.Null(root.CampaignCode);
            Assert.Null(root.MessageToCar);
        }

        [Fact]
        public void PlacedOrderOpensTheWaitingRoom()
        {
            using var phone = new PhoneSession(server);
            var root = SignInRider(phone, "42000007");
            ToOfferDetails(phone, root, "Fjordby Taxi");
            // The offer's amount is read before the campaign code is entered, so the discount can
            // be checked afterwards.
            var price = root.SelectedOrderViewModel.OfferViewModel.Offer.Amount;
            // Not before a payment method is chosen.
            phone.Tap(Text("Label_PlaceOrder"));
            Assert.Equal(Text("Error_NoSelectedPaymentMethod"), Phone.Dialogs.Last().Message);
            Assert.Equal(Section.OfferDetails, TopSection());
            phone.Type(Text("Placeholder_CampaignCode"), "WELCOME20");
            phone.Type(Text("Placeholder_MessageToCar"), "Ring the bell");
            TapPaymentOption(phone, "InCar");
            phone.Tap(Text("Label_PlaceOrder"));
            // The waiting room section can be on top before the order's id arrives from the
            // server, so the test waits for both.
            phone.WaitFor(() => TopSection() == Section.WaitingRoom && root.SelectedWaitingRoomOrder.Id != null, "the waiting room");
            phone.Run();
            var order = root.SelectedWaitingRoomOrder;
            Assert.Equal("Fjordby Taxi", order.CompanyName);
            Assert.Equal("Unassigned", order.OrderStatus);
            Assert.Equal(PaymentMethod.InCar, order.PaymentMethod);
            // The campaign code takes 20 % off.
            Assert.Equal(price * 0.8, (double)order.Amount, 2);
            Assert.Contains(phone.Elements().OfType<Label>(), l => l.Text == order.OrderStatusLabel);
            // Once the waiting room has settled, the map sits above it and the trip's panel is gone.
            Phone.Loop.RunUntil(() => false, TimeSpan.FromSeconds(1));
            Assert.DoesNotContain(phone.Elements(), e => e is OrderParametersSection);
            // The map section's layout height must equal what SharedApp.MapSpace returns for 0.6.
            Assert.Equal(SharedApp.MapSpace(0.6), AbsoluteLayout.GetLayoutBounds(phone.Elements().OfType<MapSection>().Single()).Height);
        }

        /// <summary>
        /// Runs once for each brand's package name, each with a number of its own.
        /// </summary>
        [Theory]
        [InlineData(SharedApp.AppNameSelvino, "42000009")]
        [InlineData(SharedApp.AppNameSelbera, "42000091")]
        public void VippsPaidOrderOpensTheWaitingRoom(string packageName, string number)
        {
            // Registers the Vipps app as installed before the app starts, so the app takes the
            // Vipps payment path. InstalledPackages is static, so the entry is removed in finally.
            using var phone = new PhoneSession(server, packageName, _ => Phone.InstalledPackages["no.dnb.vipps"] = "2.1.0");
            try
            {
                var root = SignInRider(phone, number);
                ToOfferDetails(phone, root, "Fjordby Taxi");
                TapPaymentOption(phone, "Vipps");
                phone.Tap(Text("Label_PlaceOrder"));
                phone.WaitForPage<VippsPaymentPage, VippsPaymentPageViewModel>();
                // PayInVipps follows the page's Pay link and sends the callback back into the
                // app's activity.
                PayInVipps(phone, "Pay");
                phone.WaitFor(() => TopSection() == Section.WaitingRoom && root.SelectedWaitingRoomOrder.Id != null, "the waiting room");
                Assert.IsType<RootPage>(phone.Page);
                Assert.Equal("Unassigned", root.SelectedWaitingRoomOrder.OrderStatus);
                // After the callback, the waiting room order shows as paid.
                Assert.Equal(PaymentStatus.Paid, root.SelectedWaitingRoomOrder.PaymentStatus);
            }
            finally
            {
                Phone.InstalledPackages.Remove("no.dnb.vipps");
            }
        }

        [Fact]
        public void CancelledVippsPaymentLeavesTheOfferOpenAndTheOrderCanceled()
        {
            using var phone = new PhoneSession(server, beforeStart: _ => Phone.InstalledPackages["no.dnb.vipps"] = "2.1.0");
            try
            {
                var root = SignInRider(phone, "42000010");
                ToOfferDetails(phone, root, "Fjordby Taxi");
                TapPaymentOption(phone, "Vipps");
                phone.Tap(Text("Label_PlaceOrder"));
                phone.WaitForPage<VippsPaymentPage, VippsPaymentPageViewModel>();
                // Following the Cancel link brings the app back to the root page with a Failed
                // alert.
                PayInVipps(phone, "Cancel");
                phone.WaitForPage<RootPage, RootPageViewModel>();
                Assert.Equal(Text("Failed"), Phone.Dialogs.Last().Title);
                Assert.Equal(Section.OfferDetails, TopSection());
                // The order created for the payment is still stored on the server, as Canceled. It
                // is found by the id of the selected offer's order.
                Assert.Equal("Canceled", History(phone).Single(o => o.Id.ToString() == root.SelectedOrderViewModel.Id).OrderStatus);
            }
            finally
            {
                Phone.InstalledPackages.Remove("no.dnb.vipps");
            }
        }

        [Fact]
        public void WaitingRoomFollowsTheCarOnItsWay()
        {
            // This server assigns a car after 1 second and lets it drive to the pickup for 120
            // seconds.
            using var timedServer = new BookingApiServer("--AssignSeconds", "1", "--DriveToPickupSeconds", "120");
            using var phone = new PhoneSession(timedServer);
            var root = SignInRider(phone, "42000011");
            PlaceOrder(phone, root);
            var order = root.SelectedWaitingRoomOrder;
            // The app learns of status changes when it checks in. WaitWithCheckIns pauses and
            // resumes the activity to make it check in repeatedly until the status is OnItsWay.
            WaitWithCheckIns(phone, () => order.OrderStatus == "OnItsWay", "the car on its way");
            Assert.Contains(phone.Elements().OfType<Label>(), l => l.Text == order.OrderStatusLabel);
            Assert.True(order.IsWaitingTimeVisible);
            // 120 seconds of driving is shown as "2" followed by the localized minutes text.
            Assert.Equal("2 " + Text("Format_Minutes"), order.WaitingTimeInMinutes);
            // The tracked car appears as its own layer on the map.
            phone.WaitFor(() => Map(phone).Layers.Any(l => l.Id == "trackingCar-layer"), "the car on the map");
        }

        [Fact]
        public void RiderCancelsTheOrderFromTheWaitingRoom()
        {
            using var phone = new PhoneSession(server);
            var root = SignInRider(phone, "42000012");
            PlaceOrder(phone, root);
            var order = root.SelectedWaitingRoomOrder;
            // The answer to the confirm dialog is queued before the tap that shows it. The dialog
            // takes Yes from the queue.
            Phone.DialogAnswers.Enqueue(Text("Label_Yes"));
            TapButton(phone, b => IsShown(b) && b.Text?.Trim() == Text("Label_CancelOrder"));
            phone.WaitFor(() => order.OrderStatus == "Canceled", "the cancellation");
            // After cancelling, the cancel button is no longer shown.
            Assert.DoesNotContain(phone.Elements().OfType<Button>(), b => IsShown(b) && b.Text?.Trim() == Text("Label_CancelOrder"));
            Assert.Equal("Canceled", History(phone).Single(o => o.Id.ToString() == order.Id).OrderStatus);
        }

        [Fact]
        public void ReceiptOfAFinishedTripIsEmailed()
        {
            // All timings are short, so the trip finishes within seconds. Rating is switched off
            // for this server, and the receipt button is then reached in the waiting room.
            using var timedServer = new BookingApiServer("--AssignSeconds", "0", "--DriveToPickupSeconds", "1", "--WaitAtPickupSeconds", "1", "--TripSecondsPerKm", "1",
                "--AppConfiguration:IsRatingEnabled", "false");
            using var phone = new PhoneSession(timedServer);
            var root = SignInRider(phone, "42000013");
            PlaceOrder(phone, root);
            var order = root.SelectedWaitingRoomOrder;
            // HasReceipt becomes true only after check-ins bring the finished trip into the app.
            WaitWithCheckIns(phone, () => order.HasReceipt, "the receipt");
            Assert.Equal("Finished", order.OrderStatus);
            TapButton(phone, b => IsShown(b) && b.Text?.Trim() == Text("Label_Email_ReceiveReceipts"));
            // The test waits for any alert, then checks that the last one is the success message.
            phone.WaitFor(() => Phone.Dialogs.Count > 0, "the confirmation");
            Assert.Equal(Text("Success"), Phone.Dialogs.Last().Title);
        }

        [Fact]
        public void FinishedTripIsRated()
        {
            using var timedServer = new BookingApiServer("--AssignSeconds", "0", "--DriveToPickupSeconds", "1", "--WaitAtPickupSeconds", "1", "--TripSecondsPerKm", "1");
            using var phone = new PhoneSession(timedServer);
            var order = RideToTheRatingPage(phone, "42000014");
            // The rating and the comment are set directly on the controls, and Run lets the app
            // take them up before the send button is tapped.
            phone.Elements().OfType<RatingControl>().Single().Rating = 4;
            phone.Elements().OfType<Editor>().Single().Text = "Friendly driver";
            phone.Run();
            phone.Tap(Text("Label_SendRating"));
            phone.WaitForPage<RootPage, RootPageViewModel>();
            // The same OrderViewModel the waiting room held now carries the rating and its text.
            Assert.Equal(4, order.Rating);
            Assert.Equal("Friendly driver", order.RatingText);
            // The waiting room shows the rating given.
            Assert.Equal(4, phone.Elements().OfType<RatingControl>().Single().Stars.Count(s => s.IsStarred));
            var saved = History(phone).Single(o => o.Id.ToString() == order.Id).Rating;
            // The server keeps the rating as a float value together with the comment.
            Assert.Equal((4f, "Friendly driver"), (saved.Value, saved.Comment));
        }

        [Fact]
        public void RatingPageClosedWithoutARatingEmptiesTheStars()
        {
            using var timedServer = new BookingApiServer("--AssignSeconds", "0", "--DriveToPickupSeconds", "1", "--WaitAtPickupSeconds", "1", "--TripSecondsPerKm", "1");
            using var phone = new PhoneSession(timedServer);
            var order = RideToTheRatingPage(phone, "42000072");
            var rating = phone.Elements().OfType<RatingControl>().Single();
            // Tapping the star with SequenceId 3 lights four stars, so the ids count from zero.
            TapView(phone, c => c is Star star && star.SequenceId == 3);
            Assert.Equal(4, rating.Stars.Count(s => s.IsStarred));
            // The rider changes their mind and closes the page: the rating goes back to none, and so do the stars.
            Phone.DialogAnswers.Enqueue(Text("Yes"));
            // TapToolbarItem activates the page's close item, which asks for confirmation first.
            TapToolbarItem(phone, Text("Label_Close"));
            phone.WaitForPage<RootPage, RootPageViewModel>();
            Assert.DoesNotContain(rating.Stars, s => s.IsStarred);
            // The server keeps a rating value of 0 for the order.
            Assert.Equal(0f, History(phone).Single(o => o.Id.ToString() == order.Id).Rating.Value);
        }

        [Fact]
        public void OrderOnItsWayShowsAsACardOnTheMap()
        {
            using var timedServer = new BookingApiServer("--AssignSeconds", "1", "--DriveToPickupSeconds", "120");
            using var phone = new PhoneSession(timedServer);
            var root = SignInRider(phone, "42000015");
            PlaceOrder(phone, root);
            // Only the id is kept, because SelectedWaitingRoomOrder is replaced when another order
            // is opened.
            var order = root.SelectedWaitingRoomOrder.Id;
            root.NavigateBackCommand.Execute();
            phone.WaitFor(() => TopSection() == Section.Map, "the map");
            // The card appears once the order is on its way, and that status reaches the app only
            // through check-ins.
            WaitWithCheckIns(phone, () => phone.Elements().OfType<ActiveItemsSection>().Any(), "the card of the order");
            // The section's BindingContext is the card's ActiveOrderViewModel.
            var card = (ActiveOrderViewModel)phone.Elements().OfType<ActiveItemsSection>().Single().BindingContext;
            Assert.Equal(("Fjordby Taxi", "Karl Johans gate 1"), (card.DisplayName, card.FromAddressLabel));
            // TapView matches any view bound to this card and runs its first tap gesture.
            TapView(phone, c => c == card);
            phone.WaitFor(() => TopSection() == Section.WaitingRoom && root.SelectedWaitingRoomOrder.Id == order, "the waiting room");
            Assert.Equal("OnItsWay", root.SelectedWaitingRoomOrder.OrderStatus);
        }

        [Fact]
        public void CardOfACanceledOrderGivesWayToTheNextOrderOnItsWay()
        {
            using var timedServer = new BookingApiServer("--AssignSeconds", "1", "--DriveToPickupSeconds", "120");
            using var phone = new PhoneSession(timedServer);
            var root = SignInRider(phone, "42000071");
            var orders = new List<Guid>();
            // Two identical orders are placed, and after each one the rider goes back to the map.
            for (var i = 0; i < 2; i++)
            {
                PlaceOrder(phone, root);
                orders.Add(Guid.Parse(root.SelectedWaitingRoomOrder.Id));
                root.NavigateBackCommand.Execute();
                phone.WaitFor(() => TopSection() == Section.Map, "the map");
            }
            // Builds the list anew on every call, so each check sees the cards on screen at that
            // moment.
            List<ActiveOrderViewModel> Cards() => phone.Elements().OfType<ActiveItemsSection>().Select(s => (ActiveOrderViewModel)s.BindingContext).ToList();
            // The first order's card; the rider opens it and cancels that order.
            WaitWithCheckIns(phone, () => Cards().Any(), "the card of the first order");
            // Only one card is shown at a time, and it belongs to the first order.
            var first = Assert.Single(Cards());
            Assert.Equal(orders[0], first.Id);
            TapView(phone, c => c == first);
            phone.WaitFor(() => TopSection() == Section.WaitingRoom && root.SelectedWaitingRoomOrder.Id == orders[0].ToString(), "the waiting room");
            Phone.DialogAnswers.Enqueue(Text("Label_Yes"));
            TapButton(phone, b => IsShown(b) && b.Text?.Trim() == Text("Label_CancelOrder"));
            phone.WaitFor(() => root.SelectedWaitingRoomOrder.OrderStatus == "Canceled", "the cancellation");
            root.NavigateBackCommand.Execute();
            phone.WaitFor(() => TopSection() == Section.Map, "the map");
            // Once the first order is cancelled, its card gives way to the second order's card,
            // again after check-ins.
            WaitWithCheckIns(phone, () => Cards().Any(c => c.Id == orders[1]), "the card of the second order");
            Assert.Equal(orders[1], Assert.Single(Cards()).Id);
        }

        [Fact]
        public void OrderFromTheHistoryOpensInTheWaitingRoom()
        {
            // The body runs with the Europe/Oslo time zone, so the local pickup time in the
            // history row has a known zone.
            PhoneSession.InTimeZone("Europe/Oslo", () =>
            {
                using var phone = new PhoneSession(server);
                var root = SignInRider(phone, "42000016");
                PlaceOrder(phone, root);
                var order = root.SelectedWaitingRoomOrder.Id;
                root.NavigateBackCommand.Execute();
                phone.WaitFor(() => TopSection() == Section.Map, "the map");
                root.MenuCommand.Execute();
                phone.WaitFor(() => phone.Page.BindingContext is MasterPageViewModel, "the menu");
                phone.Tap(Text("Label_Orders"));
                var orders = phone.WaitForPage<OrdersPage, OrdersViewModel>();
                phone.WaitFor(() => orders.Orders != null, "the orders");
                phone.Run();
                var list = phone.Elements().OfType<ListView>().Single();
                // Single holds because this rider has placed exactly one order.
                var cell = list.TemplatedItems.OfType<TextCell>().Single();
                // The row tells the trip by its booking number, its pickup in the phone's local time and its addresses.
                Assert.Equal((root.SelectedWaitingRoomOrder.BookingNumber, root.SelectedWaitingRoomOrder.PickupTime.ToLocalTime().ToString("g") + "  Karl Johans gate 1, 0154 Oslo → Operahuset, 0150 Oslo"), (cell.Text, cell.Detail));
                ((IListViewController)list).NotifyRowTapped(0, cell);
                // Back from the orders the menu is still open; the rider closes it.
                phone.WaitFor(() => Application.Current.MainPage.Navigation.ModalStack.Count == 0, "the orders to close");
                ((MasterDetailPage)Application.Current.MainPage).IsPresented = false;
                phone.WaitForPage<RootPage, RootPageViewModel>();
                phone.WaitFor(() => TopSection() == Section.WaitingRoom && root.SelectedWaitingRoomOrder.Id == order, "the waiting room");
                Assert.Equal("Fjordby Taxi", root.SelectedWaitingRoomOrder.CompanyName);
            });
        }

        [Fact]
        public void PaymentCardsAreAddedRenamedAndDeleted()
        {
            using var phone = new PhoneSession(server);
            var root = SignInRider(phone, "42000017");
            root.MenuCommand.Execute();
            phone.WaitFor(() => phone.Page.BindingContext is MasterPageViewModel, "the menu");
            phone.Tap(Text("Label_Payments"));
            var cards = phone.WaitForPage<PaymentCardsPage, PaymentCardsPageViewModel>();
            // A new rider starts with ShowNoCards set.
            phone.WaitFor(() => cards.ShowNoCards, "no cards");
            // The first card is added with an empty name, and the second with a name.
            AddCardInTheCardWindow(phone, "4111 1111 1111 1111", "");
            phone.WaitFor(() => cards.PaymentCards?.Count == 1, "the new card");
            AddCardInTheCardWindow(phone, "5555 5555 5555 4444", "Work card");
            phone.WaitFor(() => cards.PaymentCards?.Count == 2, "the second card");
            // A card without a name is labelled with its brand and its last four digits. A named
            // card shows its name.
            Assert.Equal(new[] { "Visa ****1111", "Work card" }, CardCells(phone).Select(c => c.Text));
            // The expiry the helpers send is 12 over the year's last two digits plus two. If
            // DateTime.Now.Year % 100 is 40, the detail reads 12/42.
            Assert.Equal("12/" + (DateTime.Now.Year % 100 + 2), CardCells(phone)[0].Detail);

            TapCard(phone, "Visa ****1111");
            phone.WaitForPage<PaymentCardDetailsPage, PaymentCardDetailsPageViewModel>();
            phone.Type(Text("Placeholder_CardName"), "Private card");
            // Saving the new name returns to the cards list, which is then waited on until it
            // shows the new name.
            phone.Tap(Text("Label_Save"));
            phone.WaitForPage<PaymentCardsPage, PaymentCardsPageViewModel>();
            phone.WaitFor(() => CardCells(phone).Any(c => c.Text == "Private card"), "the new name");

            TapCard(phone, "Work card");
            phone.WaitForPage<PaymentCardDetailsPage, PaymentCardDetailsPageViewModel>();
            // The Delete confirmation is answered in advance from the queue.
            Phone.DialogAnswers.Enqueue(Text("Delete"));
            phone.Tap(Text("Delete"));
            phone.WaitForPage<PaymentCardsPage, PaymentCardsPageViewModel>();
            phone.WaitFor(() => CardCells(phone).Count == 1, "the card to go");
            Assert.Equal("Private card", CardCells(phone)[0].Text);
        }

        [Fact]
        public void OrderIsPaidInAppWithTheChosenCardWhichBecomesTheDefault()
        {
            using var phone = new PhoneSession(server);
            var root = SignInRider(phone, "42000018");
            // Cards added on the card page after the app had loaded them.
            PostCardForm(phone, "4111 1111 1111 1111", "");
            PostCardForm(phone, "5555 5555 5555 4444", "Work card");
            ToOfferDetails(phone, root, "Fjordby Taxi");
            // Still empty: the cards were posted outside the app after it had loaded its list.
            Assert.Empty(root.PaymentCards);
            // Opening the cards page from the offer loads both cards there. Closing it returns to
            // the offer, whose list then fills.
            phone.Tap(Text("Label_AddPaymentCard"));
            var cards = phone.WaitForPage<PaymentCardsPage, PaymentCardsPageViewModel>();
            phone.WaitFor(() => cards.PaymentCards?.Count == 2, "the cards");
            TapToolbarItem(phone, Text("Label_Close"));
            phone.WaitForPage<RootPage, RootPageViewModel>();
            phone.WaitFor(() => root.PaymentCards.Count == 2, "the cards in the offer");
            // The payment card is chosen by tapping the view bound to the card with that display
            // name.
            TapView(phone, c => c is PaymentCards card && card.DisplayName == "Work card");
            phone.Tap(Text("Label_PlaceOrder"));
            phone.WaitFor(() => TopSection() == Section.WaitingRoom && root.SelectedWaitingRoomOrder.Id != null, "the waiting room");
            Assert.Equal(PaymentMethod.InApp, root.SelectedWaitingRoomOrder.PaymentMethod);
            // The saved cards are fetched straight from the server to see which one is now the
            // default.
            var reply = SharedApp.ApiClient.GetAsync("account/payment");
            // WaitFor keeps the phone's loop running until the request completes, and only then is
            // Result read.
            phone.WaitFor(() => reply.IsCompleted, "the cards");
            var saved = JsonConvert.DeserializeObject<List<PaymentCards>>(reply.Result.Content.ReadAsStringAsync().Result);
            Assert.Equal("Work card", saved.Single(c => c.IsDefault).DisplayName);
        }

        /// <summary>
        /// Signs the number in with its SMS code; a new rider registers a profile and passes the
        /// onboarding. The rider is on the map screen.
        /// </summary>
        private static RootPageViewModel SignInRider(PhoneSession phone, string number)
        {
            // SignInWithSms enters the number and its code.
            phone.SignInWithSms(number);
            // A number that has already been registered goes straight to the map. A new one gets
            // the profile page first.
            phone.WaitFor(() => phone.Page is RegisterUserProfile || phone.Page is RootPage, "the profile or the map");
            if (phone.Page is RegisterUserProfile)
            {
                phone.Type(Text("Placeholder_GivenName"), "Ola");
                phone.Type(Text("Placeholder_Surname"), "Nordmann");
                phone.Type(Text("Placeholder_Email"), "ola@example.com");
                phone.Tap(Text("Label_Confirm"));
                // After the profile is confirmed, the onboarding page comes up and is passed with
                // Get Started.
                phone.WaitFor(() => phone.Page.BindingContext is OnboardingPageViewModel, "the onboarding");
                phone.Tap(Text("Label_GetStarted"));
            }
            var root = phone.WaitForPage<RootPage, RootPageViewModel>();
            // The section stack can be empty right after the root page appears, so its count is
            // checked before TopSection peeks at it.
            phone.WaitFor(() => SharedApp.SectionController.SectionStack.Count > 0 && TopSection() == Section.Map, "the map section");
            return root;
        }

        /// <summary>
        /// Opens the address search from the button, types the text and picks the result with the title.
        /// </summary>
        private static void SearchAddress(PhoneSession phone, string button, string text, string title)
        {
            phone.Tap(button);
            var search = phone.WaitForPage<AddressSearchPage, AddressSearchPageViewModel>();
            phone.Elements().OfType<SearchBar>().Single().Text = text;
            // Search results arrive asynchronously. The test waits until the view model holds a
            // result with the wanted title.
            phone.WaitFor(() => search.SearchResults.Any(r => r.TitleLabel.Trim() == title), "the result " + title);
            var list = phone.Elements().OfType<ListView>().Single();
            // FirstOrDefault followed by the assert lists every row's text in the failure message
            // when the title is missing.
            var cell = list.TemplatedItems.OfType<TextCell>().FirstOrDefault(c => c.Text.Trim() == title);
            Assert.True(cell != null, "No result '" + title + "': " + string.Join(", ", list.TemplatedItems.OfType<TextCell>().Select(c => c.Text)));
            ((IListViewController)list).NotifyRowTapped(list.TemplatedItems.IndexOf(cell), cell);
            // A tapped result closes the search page and returns to the root page.
            phone.WaitForPage<RootPage, RootPageViewModel>();
        }

        /// <summary>
        /// Karl Johans gate 1 to Operahuset, found through the address search: the pickup time is asked for.
        /// </summary>
        private static void ChooseTrip(PhoneSession phone)
        {
            SearchAddress(phone, Text("Label_SearchForOrigin"), "karl johans gate 1", "Karl johans gate 1");
            SearchAddress(phone, Text("Label_SearchForDestination"), "operahuset", "Operahuset");
            // The control itself is awaited too, because the section can be on top before its
            // picker is built.
            phone.WaitFor(() => TopSection() == Section.DateTimePicker && phone.Elements().OfType<DateTimePickerControl>().Any(), "the pickup time");
        }

        /// <summary>
        /// From the map to the offers for Karl Johans gate 1 to Operahuset, picked up now.
        /// </summary>
        private static void ToOffers(PhoneSession phone, RootPageViewModel root)
        {
            ChooseTrip(phone);
            // Confirming the picker without turning a wheel keeps the default pickup, which is
            // now.
            phone.Tap(Text("Label_Confirm"));
            // The StyleId "OffersList" tells the offers list apart from other lists on the screen.
            phone.WaitFor(() => root.SegmentedOfferListItems?.Count > 0 && phone.Elements().OfType<ListView>().Any(l => l.StyleId == "OffersList"), "the offers");
        }

        private static void ToOfferDetails(PhoneSession phone, RootPageViewModel root, string company)
        {
            ToOffers(phone, root);
            // The company's offer is tapped through the view bound to its SegmentedOfferListItem.
            TapView(phone, c => c is SegmentedOfferListItem i && i.Offer.CompanyDetails.Name == company);
            phone.WaitFor(() => TopSection() == Section.OfferDetails, "the offer details");
        }

        /// <summary>
        /// Orders the Fjordby Taxi offer for Karl Johans gate 1 to Operahuset now, paid in the car:
        /// the waiting room shows the order.
        /// </summary>
        private static void PlaceOrder(PhoneSession phone, RootPageViewModel root)
        {
            ToOfferDetails(phone, root, "Fjordby Taxi");
            // In-car payment is chosen first, because an order without a payment method is
            // refused.
            TapPaymentOption(phone, "InCar");
            phone.Tap(Text("Label_PlaceOrder"));
            phone.WaitFor(() => TopSection() == Section.WaitingRoom && root.SelectedWaitingRoomOrder.Id != null, "the waiting room");
            // Run lets the waiting room lay out before the caller reads it.
            phone.Run();
        }

        /// <summary>
        /// The section controller keeps a stack, and the section on top is the one the rider sees.
        /// </summary>
        private static Section TopSection() => (Section)SharedApp.SectionController.SectionStack.Peek();

        /// <summary>
        /// Single holds only while exactly one map is on the screen.
        /// </summary>
        private static MapView Map(PhoneSession phone) => phone.Elements().OfType<MapView>().Single();

        /// <summary>
        /// The offers the list on the screen shows.
        /// </summary>
        private static List<SegmentedOfferListItem> ShownOffers(PhoneSession phone)
        {
            // Reads the cells the list now holds, not the view model's collection. After a
            // category tap these are only that category's offers.
            var list = phone.Elements().OfType<ListView>().Single(l => l.StyleId == "OffersList");
            return list.TemplatedItems.Select(c => (SegmentedOfferListItem)c.BindingContext).ToList();
        }

        /// <summary>
        /// The payment options shown, by the name the option passes on.
        /// </summary>
        private static List<string> PaymentOptions(PhoneSession phone)
        {
            // Each payment option is a Grid with a tap gesture whose CommandParameter is the
            // option's name. Hidden grids, and grids under a hidden parent, are skipped.
            return phone.Elements().OfType<Grid>().Where(g => IsShown(g))
                .SelectMany(g => g.GestureRecognizers.OfType<TapGestureRecognizer>())
                .Select(t => t.CommandParameter as string).Where(p => p != null).ToList();
        }

        private static void TapPaymentOption(PhoneSession phone, string option)
        {
            // Single fails when the option is missing or shown twice.
            var tap = phone.Elements().OfType<Grid>().Where(g => IsShown(g))
                .SelectMany(g => g.GestureRecognizers.OfType<TapGestureRecognizer>()).Single(t => t.CommandParameter as string == option);
            // The gesture's command is run with its own parameter, as a tap on the grid would do.
            tap.Command.Execute(tap.CommandParameter);
        }

        /// <summary>
        /// The Vipps app opens the payment URL the app opened; the user taps the link (Pay or Cancel), and
        /// Vipps sends the phone to the app's callback link with the status.
        /// </summary>
        internal static void PayInVipps(PhoneSession phone, string link)
        {
            // Started activities record the intents the app sent. The test waits for one whose
            // data URL points at the server's vipps path.
            phone.WaitFor(() => Phone.StartedActivities.Any(i => i.Data?.ToString().StartsWith(phone.Server.BaseAddress + "vipps/") == true), "Vipps to open");
            // The last started activity is taken as the payment URL.
            var url = new Uri(Phone.StartedActivities.Last().Data.ToString());
            // Redirects are not followed, so the callback link can be read from the Location
            // header instead of being fetched.
            using var vipps = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            var page = vipps.GetStringAsync(url);
            phone.WaitFor(() => page.IsCompleted, "the Vipps page");
            // The href of the anchor whose text is the chosen link is taken from the page and
            // resolved against the page's URL.
            var reply = vipps.GetAsync(new Uri(url, Regex.Match(page.Result, "<a href=\"([^\"]*)\">" + link + "</a>").Groups[1].Value));
            phone.WaitFor(() => reply.IsCompleted, "Vipps");
            var callback = reply.Result.Headers.Location.ToString();
            // Vipps returns to the app by the scheme that the app's own activity answers to.
            Assert.Equal(phone.Activity.Resources.GetString(selvino.Droid.Resource.String.data_scheme_name), new Uri(callback).Scheme);
            // Delivering the callback as a new intent to the app's activity stands for Vipps
            // handing control back to the app.
            phone.Activity.PerformNewIntent(new Intent(Intent.ActionView, Android.Net.Uri.Parse(callback)));
            // Run lets the app handle the intent before the caller checks the result.
            phone.Run();
        }

        /// <summary>
        /// Signs the rider in and places an order whose trip ends at once; waits for the rating page.
        /// </summary>
        private static OrderViewModel RideToTheRatingPage(PhoneSession phone, string number)
        {
            var root = SignInRider(phone, number);
            PlaceOrder(phone, root);
            var order = root.SelectedWaitingRoomOrder;
            // Check-ins move the trip to its end, and the rating page then comes up. WaitForPage
            // also waits for the page's view model.
            WaitWithCheckIns(phone, () => phone.Page is RatingPage, "the rating page");
            phone.WaitForPage<RatingPage, RatingPageViewModel>();
            return order;
        }

        /// <summary>
        /// Checks in until the condition holds: each time the rider switches back to the app, it
        /// checks in at once.
        /// </summary>
        private static void WaitWithCheckIns(PhoneSession phone, Func<bool> condition, string what)
        {
            // Up to 30 rounds. Each pause and resume makes the app check in, then the loop runs
            // for up to a second or until the condition holds, so about 30 seconds in all.
            for (var i = 0; i < 30 && !condition(); i++)
            {
                phone.Activity.PerformPause();
                phone.Activity.PerformResume();
                Phone.Loop.RunUntil(condition, TimeSpan.FromSeconds(1));
            }
            // A final WaitFor reports what was awaited if the condition still does not hold.
            phone.WaitFor(condition, what, 1);
            phone.Run();
        }

        /// <summary>
        /// The user's orders as the server now holds them, fetched through the app's API client.
        /// </summary>
        private static List<OrderDetails> History(PhoneSession phone)
        {
            // Uses the app's own API client, which is already signed in as the rider.
            var reply = SharedApp.ApiClient.GetAsync("orders/historyList");
            phone.WaitFor(() => reply.IsCompleted, "the order history");
            // Result is read only after the request has completed.
            return JsonConvert.DeserializeObject<List<OrderDetails>>(reply.Result.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Adds a card through the card window (the service's card page in a web view) from the cards page.
        /// </summary>
        private static void AddCardInTheCardWindow(PhoneSession phone, string number, string name)
        {
            // The app fixes the card page's address (PaymentWebView.StartPage) the first time it opens it in a
            // process, so the card window is opened on one server in a test run.
            phone.Tap(Text("Label_AddPaymentCard"));
            phone.WaitForPage<DibsPaymentWindowPage, DibsPaymentWindowPageViewModel>();
            // The native control behind the renderer gives access to the page's HTML and to
            // PostUrl.
            var web = ((PaymentWebViewRenderer)Phone.RendererFor(phone.Elements().OfType<PaymentWebView>().Single())).Control;
            // The web view loads asynchronously, so the test waits until the HTML contains the
            // card form.
            phone.WaitFor(() => web.Html?.Contains("cardNumber") == true, "the card form");
            // The form's hidden token is taken from the HTML and sent back with the card fields.
            var token = Regex.Match(web.Html, "name=\"token\" value=\"([^\"]*)\"").Groups[1].Value;
            // The fields are URL-escaped. The expiry is 12 over this year's last two digits plus
            // two.
            var form = "token=" + Uri.EscapeDataString(token) + "&cardNumber=" + Uri.EscapeDataString(number)
                + "&expiry=" + Uri.EscapeDataString("12/" + (DateTime.Now.Year % 100 + 2)) + "&holderName=Ola+Nordmann&displayName=" + Uri.EscapeDataString(name);
            // PostUrl sends the form from inside the web view, as the page's own submit would, and
            // the app then returns to the cards page.
            web.PostUrl(phone.Server.BaseAddress + "paymentView", Encoding.UTF8.GetBytes(form));
            phone.WaitForPage<PaymentCardsPage, PaymentCardsPageViewModel>();
        }

        /// <summary>
        /// Sends the service's card page form for the signed-in user, as the card page does.
        /// </summary>
        private static void PostCardForm(PhoneSession phone, string number, string name)
        {
            using var page = new HttpClient();
            // Posts the same fields outside the app, using the signed-in user's access token as
            // the form token, so the app's card lists are not refreshed.
            var reply = page.PostAsync(phone.Server.BaseAddress + "paymentView", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                { "token", SharedApp.User.AccessToken.AccessToken },
                { "cardNumber", number },
                { "expiry", "12/" + (DateTime.Now.Year % 100 + 2) },
                { "holderName", "Ola Nordmann" },
                { "displayName", name }
            }));
            phone.WaitFor(() => reply.IsCompleted, "the card page");
            // A failed post fails the test here, before any card lists are checked.
            Assert.True(reply.Result.IsSuccessStatusCode);
        }

        private static List<TextCell> CardCells(PhoneSession phone)
        {
            // Assumes the cards page holds exactly one list.
            return phone.Elements().OfType<ListView>().Single().TemplatedItems.OfType<TextCell>().ToList();
        }

        private static void TapCard(PhoneSession phone, string name)
        {
            var list = phone.Elements().OfType<ListView>().Single();
            var cell = CardCells(phone).Single(c => c.Text == name);
            ((IListViewController)list).NotifyRowTapped(list.TemplatedItems.IndexOf(cell), cell);
            phone.Run();
        }

        private static void TapToolbarItem(PhoneSession phone, string text)
        {
            var item = phone.Page.ToolbarItems.Single(i => i.Text == text);
            ((IMenuItemController)item).Activate();
            phone.Run();
        }

        private static void TapButton(PhoneSession phone, Func<Button, bool> match)
        {
            // Only the button's own IsVisible is checked here. Callers add IsShown to the match
            // when hidden parents must be excluded.
            var button = phone.Elements().OfType<Button>().FirstOrDefault(b => b.IsVisible && match(b));
            // On failure, the message lists every button's text on the current page.
            Assert.True(button != null, "No such button on " + phone.Page.GetType().Name + ": " + string.Join(", ", phone.Elements().OfType<Button>().Select(b => b.Text)));
            button.SendClicked();
            phone.Run();
        }

        /// <summary>
        /// Taps the view whose tap gesture belongs to the item.
        /// </summary>
        private static void TapView(PhoneSession phone, Func<object, bool> item)
        {
            // Searches views inside list cells as well, compares each view's BindingContext with
            // the item, and takes the first tap gesture among the matching views.
            var tap = WithCells(phone).OfType<View>().Where(v => item(v.BindingContext))
                .SelectMany(v => v.GestureRecognizers.OfType<TapGestureRecognizer>()).FirstOrDefault();
            // If no matching view has a tap gesture, the test fails and names the current page.
            Assert.True(tap != null, "Nothing to tap on " + phone.Page.GetType().Name);
            tap.Command.Execute(tap.CommandParameter);
            phone.Run();
        }

        /// <summary>
        /// Everything shown on the page, with the cells of its lists and what they hold.
        /// </summary>
        private static IEnumerable<Element> WithCells(PhoneSession phone)
        {
            // List cells are not among the session's elements. Each ListView's templated cells,
            // their views and the elements inside those views are added after the list.
            foreach (var element in phone.Elements())
            {
                yield return element;
                if (element is ListView list)
                {
                    foreach (var cell in list.TemplatedItems)
                    {
                        yield return cell;
                        if (cell is ViewCell viewCell && viewCell.View != null)
                        {
                            yield return viewCell.View;
                            // The session's Elements overload walks the tree under the cell's
                            // view.
                            foreach (var inner in phone.Elements(viewCell.View))
                            {
                                yield return inner;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Visible along with every parent.
        /// </summary>
        private static bool IsShown(VisualElement element)
        {
            // Walks up the parent chain. A single hidden ancestor hides the element even when its
            // own IsVisible is true.
            for (Element e = element; e != null; e = e.Parent)
            {
                if (e is VisualElement v && !v.IsVisible)
                {
                    return false;
                }
            }
            // Reaching the root with no hidden element means the element is shown.
            return true;
        }
    }
}
