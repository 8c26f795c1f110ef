/*
 * UI tests for the scheduled-transport flows of two brand apps, each driven through a
 * PhoneSession. Every test signs in a fresh rider through SignedIn, then taps localized labels,
 * sets controls directly or executes gesture commands to move through pages. It checks the outcome
 * in the page view models and by calling the server's API directly through Api, using the token
 * the app holds in SharedApp.User. Dialogs are answered from the static Phone.DialogAnswers queue,
 * which must be filled before the tap that opens them. Tests whose times depend on the local clock
 * run in InOslo with a server of their own. BookPelvenix and AddCard set up orders and cards
 * through HTTP instead of the UI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using Android.StandIn;
using Newtonsoft.Json.Linq;
using selvino.Services;
using selvino.ViewModels;
using selvino.Views;
using Shared.Forms;
using Shared.Forms.Models;
using SharedForms.Resources;
using Xamarin.Forms;
using Xunit;

namespace selvino.Tests
{
    /// <summary>
    /// Scheduled transport: Pelvenix (tromsplass) departures, orders and receipts, and Miritec trips.
    /// </summary>
    public class TransitTests : IClassFixture<BookingApiServer>
    {
        /// <summary>
        /// The package name given to PhoneSession decides which brand's app starts: this one opens
        /// on the Pelvenix order page, Miritec on RootPage.
        /// </summary>
        private const string Tromsplass = "no.melmetia.tromsplass";
        private const string Miritec = "no.melmetia.miritec";
        /// <summary>
        /// Sent as CompanyId when listing departures and placing orders; Flex1 is the RouteId of
        /// the booked Miritec trip.
        /// </summary>
        private static readonly Guid Prostneset = Guid.Parse("1c000000-0000-0000-0000-000000000001");
        private static readonly Guid Flex1 = Guid.Parse("1e000000-0000-0000-0000-000000000001");
        /// <summary>
        /// Shared counter that gives each SignedIn rider a different phone number.
        /// </summary>
        private static int lastPhoneNumber;

        private readonly BookingApiServer server;

        public TransitTests(BookingApiServer server)
        {
            this.server = server;
        }

        private static string Text(string key) => LocalizationHelper.GetLocalizedString(key);

        [Fact]
        public void RiderSearchesTomorrowsDeparturesFromTheFirstPlace()
        {
            // The timetable's times show on a phone ahead of UTC.
            InOslo(osloServer =>
            {
                using var phone = SignedIn(Tromsplass, on: osloServer);
                phone.WaitForPage<PelvenixOrderPage, PelvenixOrderPageViewModel>();
                // The picker selecting its first entry is the sign that the places have loaded.
                phone.WaitFor(() => PlacePicker(phone).SelectedIndex == 0, "the departure places");
                Assert.Equal(new[] { "Prostneset (Tromsø sentrum)", "Tromsø lufthavn" }, PlacePicker(phone).Items);
                // Setting Date on the control directly stands in for picking a date in the dialog.
                phone.Elements().OfType<DatePicker>().Single().Date = DateTime.Today.AddDays(1);
                phone.Tap(Text("Label_SearchDepartures"));

                var departures = phone.WaitForPage<AvailableDeparturesPage, AvailableDeparturesPageViewModel>();
                Assert.Equal("Prostneset (Tromsø sentrum)", departures.SelectedDeparturePlace.Name);
                // The hours are read from DepartureDate in the phone's zone, so they depend on
                // running inside InOslo.
                Assert.Equal(new[] { 6, 9, 12, 15, 18, 21 }, departures.AvailableDepartures.Select(d => d.DepartureDate.Hour));
                // Every departure must also have a rendered row, not just an entry in the view
                // model.
                Assert.Equal(6, ListOn(phone).TemplatedItems.Count);
            });
        }

        [Fact]
        public void SearchWithNoDepartureLeftShowsAnAlert()
        {
            using var phone = SignedIn(Tromsplass);
            phone.WaitForPage<PelvenixOrderPage, PelvenixOrderPageViewModel>();
            phone.WaitFor(() => PlacePicker(phone).SelectedIndex == 0, "the departure places");
            // Yesterday has no departures left, so the search must fail.
            phone.Elements().OfType<DatePicker>().Single().Date = DateTime.Today.AddDays(-1);
            // Queued before the tap so the alert is answered when it opens and the search doesn't
            // block.
            Phone.DialogAnswers.Enqueue("OK");
            phone.Tap(Text("Label_SearchDepartures"));

            phone.WaitFor(() => Phone.Dialogs.Any(d => d.Message == Text("Error_NoAvailableDepartures")), "the no-departures alert");
            // After the alert the rider stays on the search page.
            Assert.IsType<PelvenixOrderPage>(phone.Page);
        }

        [Fact]
        public void RiderPicksADepartureAndSeesTheOffer()
        {
            using var phone = SignedIn(Tromsplass);
            // The search view model is kept so its place can be compared with the one the offer
            // carries.
            var search = SearchTomorrow(phone, seats: 2);
            var departures = phone.WaitForPage<AvailableDeparturesPage, AvailableDeparturesPageViewModel>();
            // Index 1 is the second departure; the offer must carry that exact object.
            TapCell(ListOn(phone), 1);

            var offer = phone.WaitForPage<PelvenixOfferPage, PelvenixOfferPageViewModel>();
            Assert.Same(departures.AvailableDepartures[1], offer.SelectedDeparture);
            Assert.Equal(search.SelectedDeparturePlace.Id, offer.SelectedDeparturePlace.Id);
            Assert.Equal(2, offer.NumberOfPassengerSeats);
            // A label with the price "240" for two seats must be on the page; the card test below
            // expects the same total on the server.
            Assert.Contains(phone.Elements().OfType<Label>(), l => l.Text == "240");
        }

        [Fact]
        public void RiderPaysTheOfferWithACardAndGetsTheReceipt()
        {
            using var phone = SignedIn(Tromsplass);
            // The card is added before the offer opens so that it appears among the offer's saved
            // cards.
            AddCard(phone);
            OpenTomorrowsOffer(phone, seats: 2, departure: 2);
            // The card rows fill in after the page shows, so the test waits before tapping the
            // single row.
            phone.WaitFor(() => CardRows(phone).Any(), "the saved card");
            TapView(CardRows(phone).Single());
            phone.Tap(Text("Label_PlaceOrder"));

            var receipt = phone.WaitForPage<SingleReceiptPage, SingleReceiptPageViewModel>();
            Assert.Equal(PelvenixOrderStatus.Booked, receipt.SelectedReceipt.OrderStatus);
            Assert.Equal(Text("Label_Booked"), receipt.OrderStatusLabel);
            // The rider is new, so the server holds exactly this one receipt.
            var held = Api(phone, HttpMethod.Get, "pelvenix/receipts").Single();
            Assert.Equal(receipt.SelectedReceipt.OrderNumber, (string)held["OrderNumber"]);
            Assert.Equal(240, (int)held["TotalPrice"]);
        }

        [Fact]
        public void RiderPaysTheOfferWithVippsAndGetsTheReceipt()
        {
            // The hook runs before the app starts, so the app starts with that package listed as
            // installed.
            using var phone = SignedIn(Tromsplass, p => Phone.InstalledPackages["no.dnb.vipps"] = "2.1.0");
            SearchTomorrow(phone, seats: 1);
            phone.WaitForPage<AvailableDeparturesPage, AvailableDeparturesPageViewModel>();
            TapCell(ListOn(phone), 3);
            // Vipps is chosen as soon as the offer shows, before the saved cards have arrived.
            phone.WaitFor(() => phone.Page is PelvenixOfferPage, "the offer");
            // Taps the payment option whose tap parameter is "4"; the server check below expects
            // the order to carry PaymentMethod.Vipps.
            TapView(phone.Elements().OfType<StackLayout>().First(s => s.GestureRecognizers.OfType<TapGestureRecognizer>().Any(t => (string)t.CommandParameter == "4")));
            phone.Tap(Text("Label_PlaceOrder"));

            phone.WaitForPage<VippsPaymentPage, VippsPaymentPageViewModel>();
            // RiderTests.PayInVipps is given the payment page with the answer "Pay".
            RiderTests.PayInVipps(phone, "Pay");

            var receipt = phone.WaitForPage<SingleReceiptPage, SingleReceiptPageViewModel>();
            Assert.Equal(PelvenixOrderStatus.Booked, receipt.SelectedReceipt.OrderStatus);
            Assert.Equal((int)PaymentMethod.Vipps, (int)Api(phone, HttpMethod.Get, "pelvenix/receipts").Single()["PaymentMethod"]);
        }

        [Fact]
        public void RiderSeesTheReceiptsNewestDepartureFirstAndOpensOne()
        {
            // The departure times show as the timetable's on a phone ahead of UTC.
            InOslo(osloServer =>
            {
                using var phone = SignedIn(Tromsplass, on: osloServer);
                // Both orders are placed through the API, so the list below must show what the
                // server returns and not what this session created.
                var earlier = BookPelvenix(phone, DateTime.Today.AddDays(1));
                var later = BookPelvenix(phone, DateTime.Today.AddDays(2));
                phone.Tap(Text("Label_Menu"));
                TapMenu(phone, Text("Label_Receipts"));

                var receipts = phone.WaitForPage<PelvenixReceiptsPage, PelvenixReceiptsPageViewModel>();
                phone.WaitFor(() => receipts.PelvenixReceiptList?.Count == 2, "the receipts");
                // Newest departure first: the order for two days ahead comes before the one for
                // tomorrow.
                Assert.Equal(new[] { later, earlier }, ListOn(phone).TemplatedItems.Cast<TextCell>().Select(c => c.Text));
                // The last row is the earlier order; its cell's command is run directly because it
                // is a TextCell without a tap recognizer.
                var cell = ListOn(phone).TemplatedItems.Cast<TextCell>().Last();
                cell.Command.Execute(cell.CommandParameter);

                var receipt = phone.WaitForPage<SingleReceiptPage, SingleReceiptPageViewModel>();
                Assert.Equal(earlier, receipt.SelectedReceipt.OrderNumber);
                // The first departure of the day is expected at 06:30 in Oslo time, so tomorrow
                // plus 6.5 hours.
                Assert.Equal(DateTime.Today.AddDays(1).AddHours(6.5), receipt.SelectedReceipt.DepartureTime);
            });
        }

        [Fact]
        public void RiderCancelsABookedTrip()
        {
            using var phone = SignedIn(Tromsplass);
            var orderNumber = BookPelvenix(phone, DateTime.Today.AddDays(1));
            // The rider has only this one order, so OpenReceipt's first row is it.
            var receipt = OpenReceipt(phone);
            // Answers the cancel confirmation with the localized Yes.
            Phone.DialogAnswers.Enqueue(Text("Label_Yes"));
            phone.Tap(Text("CancelOrder"));

            phone.WaitFor(() => receipt.OrderStatusLabel == Text("Label_Canceled"), "the cancelled status");
            // Once cancelled, the cancel button is hidden rather than removed.
            Assert.False(phone.Elements().OfType<Button>().Single(b => b.Text == Text("CancelOrder")).IsVisible);
            // The server must hold this order as Cancelled, matched by its order number.
            Assert.Equal((int)PelvenixOrderStatus.Cancelled, (int)Api(phone, HttpMethod.Get, "pelvenix/receipts").Single(r => (string)r["OrderNumber"] == orderNumber)["OrderStatus"]);
        }

        [Fact]
        public void RiderOpensTheTicketAtFullBrightness()
        {
            using var phone = SignedIn(Tromsplass);
            BookPelvenix(phone, DateTime.Today.AddDays(1));
            var receipt = OpenReceipt(phone);
            // The receipt shows a single SVG image, and tapping it opens the ticket.
            TapView(phone.Elements().OfType<FFImageLoading.Svg.Forms.SvgCachedImage>().Single());

            var ticket = phone.WaitForPage<PelvenixQrCodePage, PelvenixQrCodePageViewModel>();
            Assert.Equal(receipt.SelectedReceipt.QrCodeUrl, ticket.QrCodeUrl);
            // The ticket page raises the window to full brightness; going back must set it to -1
            // again.
            Assert.Equal(1.0f, phone.Activity.Window.Attributes.ScreenBrightness);
            phone.Tap(Text("Label_Back"));
            phone.WaitForPage<SingleReceiptPage, SingleReceiptPageViewModel>();
            Assert.Equal(-1f, phone.Activity.Window.Attributes.ScreenBrightness);
        }

        [Fact]
        public void MiritecRiderCancelsATripFromMyTrips()
        {
            // The trip's row shows its departure in the phone's local time.
            InOslo(osloServer =>
            {
                using var phone = SignedIn(Miritec, on: osloServer);
                phone.WaitForPage<RootPage, RootPageViewModel>();
                // Tomorrow at 10:00 local time, sent to the server as UTC in round-trip ("o")
                // format.
                var departure = DateTime.Today.AddDays(1).AddHours(10);
                var trip = Api(phone, HttpMethod.Post, "miritec/bookTrip", new JObject
                {
                    ["RouteId"] = Flex1.ToString(),
                    ["TimeOfDeparture"] = departure.ToUniversalTime().ToString("o"),
                    ["From"] = new JObject { ["Index"] = 0 },
                    ["To"] = new JObject { ["Index"] = 2 },
                    ["NumberOfPassengers"] = 2
                });
                // The menu is tapped only after the trip exists, so the list loads with it.
                TapMenu(phone, Text("Label_Orders"));

                var trips = phone.WaitForPage<MiritecOrdersPage, MiritecOrdersPageViewModel>();
                phone.WaitFor(() => trips.MiritecOrderList?.Count == 1, "my trips");
                Assert.Equal((string)trip["Id"], trips.MiritecOrderList[0].Id);
                // Rereads the visible labels on every call, so the same function can be polled
                // after the cancel changes the row.
                string[] Row() => phone.Elements(ListOn(phone).TemplatedItems[0]).OfType<Label>().Where(l => l.IsVisible).Select(l => l.Text).ToArray();
                // The departure must show in the phone's local time in the culture's general short
                // format ("g").
                Assert.Equal(new[] { (string)trip["BookingNumber"], departure.ToString("g"), "Drammen stasjon → Hokksund stasjon" }, Row());
                Phone.DialogAnswers.Enqueue(Text("Label_Yes"));
                // The cancel button sits inside the row's own view, not on the page.
                var cancel = phone.Elements(ListOn(phone).TemplatedItems[0]).OfType<Button>().Single();
                cancel.SendClicked();

                // Polls the server until the trip is cancelled; each poll also asserts that the
                // request succeeds.
                phone.WaitFor(() => (bool)Api(phone, HttpMethod.Get, "miritec/mytrips").Single()["IsCancelled"], "the trip to be cancelled");
                // The last visible label of the row then turns into the localized Canceled text.
                phone.WaitFor(() => Row().Last() == Text("Label_Canceled"), "the row to show the trip cancelled");
            });
        }

        [Fact]
        public void MiritecRiderBooksATripFromTheRouteOffers()
        {
            using var phone = SignedIn(Miritec);
            var root = phone.WaitForPage<RootPage, RootPageViewModel>();
            phone.Tap(Text("Label_SearchForOrigin"));
            var search = phone.WaitForPage<AddressSearchPage, AddressSearchPageViewModel>();
            // Setting the text on the bar starts the search; results arrive later, so the test
            // waits for them.
            phone.Elements().OfType<SearchBar>().Single().Text = "bragernes torg 2";
            phone.WaitFor(() => search.SearchResults.Any(r => r.TitleLabel.Trim() == "Bragernes torg 2"), "the address");
            var results = ListOn(phone);
            var result = results.TemplatedItems.OfType<TextCell>().First(c => c.Text.Trim() == "Bragernes torg 2");
            ((IListViewController)results).NotifyRowTapped(results.TemplatedItems.IndexOf(result), result);

            // Selecting the address returns to RootPage, whose Miritec view model then loads the
            // route offers.
            var miritec = phone.WaitForPage<RootPage, RootPageViewModel>().MiritecViewModel;
            phone.WaitFor(() => miritec.MiritecOfferListItems?.Count == 2, "the route offers");
            Assert.Equal(new[] { "Drammen stasjon", "Kongsberg stasjon" }, miritec.MiritecOfferListItems.Select(o => o.StationName));
            TapCell(phone.Elements().OfType<ListView>().Single(l => l.ItemsSource == miritec.MiritecOfferListItems), 0);
            // The details are ready when MiritecOfferDetails is the top section on the stack and
            // departure dates have loaded.
            phone.WaitFor(() => (Section)SharedApp.SectionController.SectionStack.Peek() == Section.MiritecOfferDetails && miritec.DepartureDates?.Count > 0, "the offer details");
            Assert.Equal("Drammen stasjon", miritec.SelectedMiritecDeparture.Place);

            var departure = DateTime.Today.AddDays(1).AddHours(10);
            var pickers = phone.Elements().OfType<Picker>().ToList();
            // Both pickers are found by their localized titles and given items taken from the view
            // model's own lists, so selection matches by reference.
            pickers.Single(p => p.Title == Text("Label_Destination")).SelectedItem = miritec.AvailableDestinationPlaces.Single(m => m.Place == "Hokksund stasjon");
            // Only the departure whose LocalDate is tomorrow at 10:00 is taken; Single fails if
            // there is none or there are several.
            pickers.Single(p => p.Title == Text("Label_PickupTime")).SelectedItem = miritec.DepartureDates.Single(d => d.LocalDate == departure);
            // The numeric entry takes the passenger count.
            phone.Elements().OfType<Entry>().Single(e => e.Keyboard == Keyboard.Numeric).Text = "2";
            // Answers the booking dialog; the test later checks that its title is Booked and its
            // message is the booking number.
            Phone.DialogAnswers.Enqueue(Text("OK"));
            phone.Tap(Text("Label_PlaceOrder"));

            // A successful booking drops the rider back to the map section.
            phone.WaitFor(() => (Section)SharedApp.SectionController.SectionStack.Peek() == Section.Map, "the map");
            Assert.DoesNotContain(phone.Elements(), e => e is selvino.Views.Sections.MiritecOfferDetailsSection);
            var trip = Api(phone, HttpMethod.Get, "miritec/mytrips").Single();
            Assert.Equal(Flex1.ToString(), (string)trip["RouteId"]);
            Assert.Equal("Drammen stasjon", (string)trip["From"]);
            Assert.Equal("Hokksund stasjon", (string)trip["To"]);
            Assert.Equal(2, (int)trip["NumberOfPassengers"]);
            // The server holds the time in UTC; converted back it must equal the local 10:00
            // picked.
            Assert.Equal(departure, ((DateTime)trip["TimeOfDeparture"]).ToLocalTime());
            Assert.Contains(Phone.Dialogs, d => d.Title == Text("Label_Booked") && d.Message == (string)trip["BookingNumber"]);
            TapMenu(phone, Text("Label_Orders"));
            var trips = phone.WaitForPage<MiritecOrdersPage, MiritecOrdersPageViewModel>();
            phone.WaitFor(() => trips.MiritecOrderList?.Count == 1, "my trips");
            Assert.Equal((string)trip["Id"], trips.MiritecOrderList[0].Id);
        }

        /// <summary>
        /// Starts the brand's app and signs a new rider in through the UI, as SignInTests does, then fills the profile and leaves the onboarding.
        /// </summary>
        private PhoneSession SignedIn(string packageName, Action<PhoneSession> beforeStart = null, BookingApiServer on = null)
        {
            // Builds an eight-digit number starting with 4: the first call gives 1000001 and so
            // "41000001", the next "41000002". The numbers stay clear of SignInTests' 41234567 and
            // 41234568 until the counter passes 234566.
            var number = "4" + (1000000 + Interlocked.Increment(ref lastPhoneNumber)).ToString("0000000");
            // Falls back to the class fixture's server when no server of its own is given.
            var phone = new PhoneSession(on ?? server, packageName, beforeStart);
            phone.SignInWithSms(number);
            phone.WaitForPage<RegisterUserProfile, RegisterUserProfileViewModel>();
            phone.Type(Text("Placeholder_GivenName"), "Kari");
            phone.Type(Text("Placeholder_Surname"), "Nordmann");
            phone.Type(Text("Placeholder_Email"), "kari@example.no");
            phone.Tap(Text("Label_Confirm"));
            // The onboarding has no fixed page type to wait for, so the test waits for its view
            // model as the binding context.
            phone.WaitFor(() => phone.Page?.BindingContext is OnboardingPageViewModel, "the onboarding");
            phone.Run();
            phone.Tap(Text("Label_GetStarted"));
            return phone;
        }

        /// <summary>
        /// Runs the job with the phone, and a server of its own, in Oslo's time zone.
        /// </summary>
        private static void InOslo(Action<BookingApiServer> job)
        {
            // The server is created inside the time-zone scope and disposed when the job returns,
            // so these tests never use the fixture's server.
            PhoneSession.InTimeZone("Europe/Oslo", () =>
            {
                using var osloServer = new BookingApiServer();
                job(osloServer);
            });
        }

        private static PelvenixOrderPageViewModel SearchTomorrow(PhoneSession phone, int seats)
        {
            var search = phone.WaitForPage<PelvenixOrderPage, PelvenixOrderPageViewModel>();
            phone.WaitFor(() => PlacePicker(phone).SelectedIndex == 0, "the departure places");
            // Tomorrow always has departures, unlike the day-before search.
            phone.Elements().OfType<DatePicker>().Single().Date = DateTime.Today.AddDays(1);
            // The first Stepper on the page sets the number of seats.
            phone.Elements().OfType<Stepper>().First().Value = seats;
            phone.Run();
            phone.Tap(Text("Label_SearchDepartures"));
            // Returns the search view model read before the tap, while it was still the page
            // shown.
            return search;
        }

        private static void OpenTomorrowsOffer(PhoneSession phone, int seats, int departure)
        {
            SearchTomorrow(phone, seats);
            phone.WaitForPage<AvailableDeparturesPage, AvailableDeparturesPageViewModel>();
            TapCell(ListOn(phone), departure);
            var offer = phone.WaitForPage<PelvenixOfferPage, PelvenixOfferPageViewModel>();
            // A non-null card list means the payment options have loaded, so callers can tap a
            // card or place the order.
            phone.WaitFor(() => offer.PaymentCardList != null, "the payment options");
        }

        private static SingleReceiptPageViewModel OpenReceipt(PhoneSession phone)
        {
            phone.WaitForPage<PelvenixOrderPage, PelvenixOrderPageViewModel>();
            TapMenu(phone, Text("Label_Receipts"));
            var receipts = phone.WaitForPage<PelvenixReceiptsPage, PelvenixReceiptsPageViewModel>();
            phone.WaitFor(() => receipts.PelvenixReceiptList?.Count > 0, "the receipts");
            // Opens the first row; callers with one order get that order.
            var cell = (TextCell)ListOn(phone).TemplatedItems[0];
            cell.Command.Execute(cell.CommandParameter);
            return phone.WaitForPage<SingleReceiptPage, SingleReceiptPageViewModel>();
        }

        /// <summary>
        /// A button of the side menu (MasterPage) around the page shown.
        /// </summary>
        private static void TapMenu(PhoneSession phone, string text)
        {
            // Walks up the parents of the shown page to the FlyoutPage around it. The page must
            // sit inside one: otherwise the walk reaches a null Parent and throws.
            Element flyout = phone.Page;
            while (!(flyout is FlyoutPage))
                flyout = flyout.Parent;
            // Only a visible button with exactly this text counts; Single throws if there are none
            // or several.
            phone.Elements(((FlyoutPage)flyout).Flyout).OfType<Button>().Single(b => b.IsVisible && b.Text == text).SendClicked();
            phone.Run();
        }

        private static Picker PlacePicker(PhoneSession phone) => phone.Elements().OfType<Picker>().First();

        private static ListView ListOn(PhoneSession phone) => phone.Elements().OfType<ListView>().Single();

        /// <summary>
        /// Each saved card is a child of a BindableStackLayout, so the cards are gathered from
        /// every such layout.
        /// </summary>
        private static IEnumerable<View> CardRows(PhoneSession phone) => phone.Elements().OfType<SharedForms.Controls.BindableStackLayout>().SelectMany(l => l.Children);

        /// <summary>
        /// Only works on lists built from ViewCells; lists of TextCells are run through their cell
        /// Command instead.
        /// </summary>
        private static void TapCell(ListView list, int index) => TapView(((ViewCell)list.TemplatedItems[index]).View);

        private static void TapView(View view)
        {
            // The view must carry exactly one tap recognizer, whose command is then run directly
            // with its own parameter.
            var tap = view.GestureRecognizers.OfType<TapGestureRecognizer>().Single();
            tap.Command.Execute(tap.CommandParameter);
        }

        /// <summary>
        /// The card page the app shows is a web form; this fills it in as the rider would.
        /// </summary>
        private void AddCard(PhoneSession phone)
        {
            using var web = new HttpClient();
            // The form carries the app's current token, so the card is saved for the rider signed
            // in right now.
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["token"] = SharedApp.User.AccessToken.AccessToken,
                ["cardNumber"] = "4111 1111 1111 1111",
                ["expiry"] = "12/40",
                ["holderName"] = "Kari Nordmann"
            });
            // Posts to BaseAddress, not ApiAddress, because the card form is served outside the
            // API path, and blocks until the reply arrives.
            Assert.True(web.PostAsync(phone.Server.BaseAddress + "paymentView", form).Result.IsSuccessStatusCode);
        }

        /// <summary>
        /// A trip booked and paid earlier, on the first departure of the date from the first place.
        /// </summary>
        private string BookPelvenix(PhoneSession phone, DateTime date)
        {
            // Every call adds another card, so a rider booking twice ends up with two cards.
            AddCard(phone);
            // Takes the Id of the last card in the returned list to pay with.
            var card = (int)Api(phone, HttpMethod.Get, "account/payment").Last()["Id"];
            // Asks for the date's departures from Prostneset, with the date sent as UTC in
            // round-trip format, and takes the first one's DepartureDate.
            var departure = (DateTime)Api(phone, HttpMethod.Get, $"pelvenix/departures?companyId={Prostneset}&date={date.ToUniversalTime():o}").First()["DepartureDate"];
            var order = Api(phone, HttpMethod.Post, "pelvenix/orders", new JObject
            {
                ["CompanyId"] = Prostneset,
                ["PaymentMethod"] = (int)PaymentMethod.InApp,
                ["NumberOfSeats"] = 1,
                ["NumberOfWheelchairs"] = 0,
                ["DepartureDate"] = departure,
                ["PaymentCardId"] = card
            });
            // Returns the order number the server gave, which tests compare with the receipts
            // shown.
            return (string)order["OrderNumber"];
        }

        /// <summary>
        /// What the server holds for the signed-in rider, asked with the app's token.
        /// </summary>
        private JToken Api(PhoneSession phone, HttpMethod method, string path, JObject body = null)
        {
            using var http = new HttpClient();
            var request = new HttpRequestMessage(method, phone.Server.ApiAddress + path);
            // Sends the token the app holds, so the server answers for the rider signed in on the
            // phone.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", SharedApp.User.AccessToken.AccessToken);
            if (body != null)
                request.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
            var response = http.SendAsync(request).Result;
            // A failed status fails the test with the method, path and status code in its message.
            Assert.True(response.IsSuccessStatusCode, method + " " + path + ": " + response.StatusCode);
            // The reply is parsed as a general JToken because some paths return an array and
            // others an object; callers index it to match.
            return JToken.Parse(response.Content.ReadAsStringAsync().Result);
        }
    }
}
