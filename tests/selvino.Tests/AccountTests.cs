/*
 * Runs the rider app, and for start-up the other brands, end to end against a BookingApiServer
 * that xUnit shares among the tests of this class, driving each app through a PhoneSession by the
 * texts its controls show. Tests that need other server settings, or a server that goes away,
 * start their own and pass it to PhoneSession and to SignIn. Most tests begin with SignIn or
 * SignInNewRider, act through Tap, Type and the helpers below, and check the result both in the
 * app's view models and on the server through ServerProfile. Phone.Dialogs and Phone.DialogAnswers
 * are shared, so an answer is queued before the tap that opens its dialog.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Android.StandIn;
using Firebase.Iid;
using Plugin.Connectivity;
using selvino.Droid.Services;
using selvino.Resources.AppThemes;
using selvino.Services;
using selvino.ViewModels;
using selvino.Views;
using selvino.Views.Driver;
using Newtonsoft.Json;
using Shared.Forms;
using Shared.Forms.Models;
using SharedForms.Resources;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace selvino.Tests
{
    /// <summary>
    /// IClassFixture makes xUnit build one BookingApiServer for the whole class and hand it to the
    /// constructor of every test, so accounts made by one test stay on the server for the next;
    /// each test therefore signs in with a phone number of its own.
    /// </summary>
    public class AccountTests : IClassFixture<BookingApiServer>
    {
        private readonly BookingApiServer server;

        public AccountTests(BookingApiServer server)
        {
            this.server = server;
        }

        /// <summary>
        /// Looks the key up through LocalizationHelper, so the tests find buttons, entries and
        /// dialogs by the same localized strings the app shows.
        /// </summary>
        private static string Text(string key) => LocalizationHelper.GetLocalizedString(key);

        /// <summary>
        /// Each row is a package name with the theme, the main page type and the page expected
        /// inside its Detail; the session starts the app under that package.
        /// </summary>
        [Theory]
        [InlineData(SharedApp.AppNameSelvino, typeof(SelvinoTheme), typeof(MasterPage), typeof(RootPage))]
        [InlineData("no.melmetia.norviriadriver", typeof(NorviriaDriverTheme), typeof(NorviriaMasterDetailPage), typeof(DriverDashboardPage))]
        [InlineData("no.melmetia.tromsplass", typeof(PelvenixPlassTheme), typeof(MasterPage), typeof(PelvenixOrderPage))]
        public void AppStartsOnTheBrandsStartPageAndAsksForSignIn(string packageName, Type theme, Type root, Type detail)
        {
            using var phone = new PhoneSession(server, packageName);
            phone.WaitForPage<MainPage, MainPageViewModel>();
            Assert.IsType(theme, Application.Current.Resources);
            // ServiceConnectionUrl has to be the fixture's address, or the later sign-in requests
            // would miss the server whose SMS codes the tests read.
            Assert.Equal(server.ApiAddress, SharedApp.ServiceConnectionUrl);
            Assert.IsType(root, Application.Current.MainPage);
            // Detail may be a NavigationPage; its CurrentPage is then the page compared.
            var shown = ((MasterDetailPage)Application.Current.MainPage).Detail;
            Assert.IsType(detail, shown is NavigationPage navigation ? navigation.CurrentPage : shown);
        }

        [Fact]
        public void SignedInRiderStartsAgainStraightOnTheMap()
        {
            // The first session signs a new rider in and reads the two stored values while it
            // still runs; the second session gets only these values, written by beforeStart before
            // its app starts, so a signed-in start shows they are enough.
            string device, token;
            using (var first = new PhoneSession(server))
            {
                SignInNewRider(first, "41000001");
                device = Preferences.Get("SelvinoClient", null);
                token = Preferences.Get("AccessToken", null);
            }
            using var phone = new PhoneSession(server, beforeStart: _ =>
            {
                Preferences.Set("SelvinoClient", device);
                Preferences.Set("AccessToken", token);
            });
            // RootPage alone is not enough: the user data, whose given name is checked below, has
            // to be loaded too.
            phone.WaitFor(() => SharedApp.IsUserDataInitialized && phone.Page is RootPage, "the signed-in start");
            // Peek gives the section opened last, which has to be the map.
            Assert.Equal(Section.Map, (Section)SharedApp.SectionController.SectionStack.Peek());
            Assert.Equal("Ola", SharedApp.User.Profile.GivenName);
            Assert.Empty(Application.Current.MainPage.Navigation.ModalStack);
        }

        [Fact]
        public void TermsAndPrivacyShowTheServersTexts()
        {
            using var phone = new PhoneSession(server);
            phone.WaitForPage<MainPage, MainPageViewModel>();
            phone.Tap(Text("Label_TermsAndConditions"));
            var terms = phone.WaitForPage<TermsAndConditionsPage, TermsAndConditionsPageViewModel>();
            // The page can show before its HTML is set, so the text is awaited rather than read at
            // once.
            phone.WaitFor(() => terms.HtmlSource?.Html != null, "the terms");
            // ServerText reads the file the server sends, so the app has to pass the HTML through
            // unchanged.
            Assert.Equal(ServerText("terms.html"), terms.HtmlSource.Html);
            // Close is a toolbar item, not a button, so it is activated through TapToolbarItem.
            TapToolbarItem(phone, Text("Label_Close"));
            phone.WaitForPage<MainPage, MainPageViewModel>();
            phone.Tap(Text("Label_PrivacyPolicy"));
            var privacy = phone.WaitForPage<PrivacyPage, PrivacyPageViewModel>();
            phone.WaitFor(() => privacy.HtmlSource?.Html != null, "the privacy text");
            Assert.Equal(ServerText("privacy.html"), privacy.HtmlSource.Html);
        }

        [Fact]
        public void ChosenCountryCodePrefixesThePhoneNumber()
        {
            using var phone = new PhoneSession(server);
            phone.WaitForPage<MainPage, MainPageViewModel>();
            phone.Tap(Text("Label_Agree"));
            phone.WaitForPage<PhoneNumberPage, PhoneNumberPageViewModel>();
            // The country code button shows the current prefix, +47 at first; tapping it opens the
            // picker.
            phone.Tap("+47");
            phone.WaitForPage<SelectCountryCodePage, SelectCountryCodePageViewModel>();
            // The cell is matched by its trimmed text and tapped through the list, as a finger
            // would select it.
            TapCell(phone, "Sweden +46");
            phone.WaitForPage<PhoneNumberPage, PhoneNumberPageViewModel>();
            // Only the local part is typed; the prefix chosen above has to be put in front of it.
            phone.Type(Text("Placeholder_PhoneNumber"), "701234567");
            phone.Tap(Text("Next"));
            var confirm = phone.WaitForPage<ConfirmSmsPage, ConfirmSmsPageViewModel>();
            Assert.Equal("+46701234567", confirm.PhoneNumber);
            // The server made a code for the full number, so the request itself, not only the
            // page, used the new prefix.
            Assert.NotEmpty(server.SmsCodeFor("+46701234567"));
        }

        [Fact]
        public void NewRiderRegistersAProfileAndSeesTheOnboarding()
        {
            using var phone = new PhoneSession(server);
            // SignIn stops on RegisterUserProfile, where a new number has to enter a name and an
            // e-mail.
            SignIn(phone, "41000010");
            phone.Type(Text("Placeholder_GivenName"), "Kari");
            phone.Type(Text("Placeholder_Surname"), "Nordmann");
            phone.Type(Text("Placeholder_Email"), "kari@example.com");
            phone.Tap(Text("Label_Confirm"));
            phone.WaitForPage<OnboardingWELVIZAPage, OnboardingPageViewModel>();
            // Read back from the server, so the form's values must have been sent, not only bound.
            var saved = ServerProfile(phone);
            Assert.Equal(("Kari", "Nordmann", "kari@example.com"), (saved.GivenName, saved.Surname, saved.Email));
        }

        [Fact]
        public void OnboardingFromPrivacySettingsIsTheBrandsAndCloses()
        {
            // Started under another package, the onboarding opened from privacy settings has to be
            // that brand's page type.
            using var phone = new PhoneSession(server, "no.melmetia.quavotra");
            SignInNewRider(phone, "41000011");
            OpenMenuItem(phone, Text("Label_Privacy"));
            phone.WaitForPage<PrivacySettingsPage, PrivacySettingsPageViewModel>();
            phone.Tap(Text("Label_ShowOnboarding"));
            phone.WaitForPage<OnboardingQuavotraPage, OnboardingPageViewModel>();
            phone.Tap(Text("Label_GetStarted"));
            // The modal closes onto the menu it was opened from.
            phone.WaitFor(() => Application.Current.MainPage.Navigation.ModalStack.Count == 0 && phone.Page.BindingContext is MasterPageViewModel, "the menu");
        }

        [Fact]
        public void OutOfServiceConfigurationOpensTheStatusPage()
        {
            // A server of its own, started with the status setting, so the shared fixture used by
            // the other tests stays in service.
            using var outOfService = new BookingApiServer("--AppConfiguration:Status", "5");
            // This session is closed in its own block before the rider session starts, as both use
            // the one Application.Current.
            using (var phone = new PhoneSession(outOfService, "no.melmetia.tromsplass"))
            {
                // Modal pages can be wrapped in a NavigationPage, so Shown unwraps each before its
                // type is checked.
                phone.WaitFor(() => Application.Current.MainPage.Navigation.ModalStack.Any(m => Shown(m) is AppStatusPage), "the status page");
                var status = (AppStatusPageViewModel)Application.Current.MainPage.Navigation.ModalStack.Select(Shown).OfType<AppStatusPage>().First().BindingContext;
                Assert.Equal(SharedApp.AppConfiguration.StatusMessage, status.HtmlSource.Html);
                // The server's out-of-service message, not just any text, has to have reached the
                // page.
                Assert.Contains("Out of service", status.HtmlSource.Html);
                Assert.True(((MasterPageViewModel)Application.Current.MainPage.BindingContext).IsPaymentMenuVisible);
            }

            // The rider app's map page opens it too, once while the service stays out of service.
            using var rider = new PhoneSession(outOfService);
            rider.WaitFor(() => Application.Current.MainPage.Navigation.ModalStack.Any(m => Shown(m) is AppStatusPage), "the rider app's status page");
            // updated is set only when the fetch completes; the fetch is started on the main
            // thread through Device and its result copied out so WaitFor can see the end.
            var updated = false;
            // The configuration job's next run.
            Device.BeginInvokeOnMainThread(async () => updated = await ConfigurationService.GetAppConfigurationSettings());
            rider.WaitFor(() => updated, "the configuration update");
            // Run lets whatever the update set off finish before the modals are counted; Single
            // then fails if a second status page was opened.
            rider.Run();
            Assert.Single(Application.Current.MainPage.Navigation.ModalStack.Select(Shown).OfType<AppStatusPage>());
        }

        [Fact]
        public void ExpiredAccessTokenIsRenewedWithoutTheRiderNoticing()
        {
            // Access tokens from this server last one second, so the one saved at sign-in has
            // expired by the time the profile is opened.
            using var shortTokens = new BookingApiServer("--AccessTokenSeconds", "1");
            using var phone = new PhoneSession(shortTokens);
            SignInNewRider(phone, "41000030", shortTokens);
            var before = Preferences.Get("AccessToken", null);
            // 1100 ms outlasts the one-second lifetime by a small margin.
            Thread.Sleep(1100);
            OpenMenuItem(phone, Text("Profile"));
            var profile = phone.WaitForPage<ProfilePage, ProfilePageViewModel>();
            phone.WaitFor(() => !profile.IsLoading, "the profile");
            Assert.Equal("Ola", profile.UserProfile.GivenName);
            // A new stored token shows that a refresh happened, and an empty dialog list shows the
            // rider was asked nothing.
            Assert.NotEqual(before, Preferences.Get("AccessToken", null));
            Assert.Empty(Phone.Dialogs);
        }

        [Fact]
        public void RefusedRefreshLogsTheRiderOut()
        {
            // Tokens last three seconds and refresh tokens zero days, so once the access token
            // expires its refresh is refused as well.
            using var shortSession = new BookingApiServer("--AccessTokenSeconds", "3", "--RefreshTokenDays", "0");
            using var phone = new PhoneSession(shortSession);
            SignInNewRider(phone, "41000031", shortSession);
            Thread.Sleep(3100);
            // The answer is queued before the tap, because the log-out alert comes up as soon as
            // the refused refresh is met.
            Phone.DialogAnswers.Enqueue(Text("Label_Yes"));
            OpenMenuItem(phone, Text("Profile"));
            phone.WaitForPage<MainPage, MainPageViewModel>();
            Assert.Contains(Phone.Dialogs, d => d.Message == Text("Profile_LogOutAlert"));
            // The user and the stored token are both cleared, not only the page changed.
            Assert.Null(SharedApp.User);
            Assert.Null(Preferences.Get("AccessToken", null));
        }

        [Fact]
        public void LostConnectionIsReportedToTheRider()
        {
            // Not in a using: the server is disposed in the middle of the test, and running tells
            // the finally block whether that has happened yet.
            var lost = new BookingApiServer();
            var running = true;
            // The connectivity object is shared by the whole process, so its flag is set back in
            // finally whatever the outcome, or later tests would start with IsConnected false.
            var device = (ConnectivityImplementation)CrossConnectivity.Current;
            try
            {
                using var phone = new PhoneSession(lost);
                SignInNewRider(phone, "41000040", lost);
                // With the server gone and the device marked offline, the next request fails as on
                // a phone without a network.
                lost.Dispose();
                running = false;
                device.IsConnected = false;
                OpenMenuItem(phone, Text("Label_Help"));
                phone.WaitFor(() => Phone.Dialogs.Any(d => d.Title == Text("Header_NoConnection")), "the no connection dialog");
                // The dialog has to offer Try again, not only report the failure.
                Assert.Contains(Phone.Dialogs, d => d.Message == Text("Message_NoConnection") && d.Buttons.Contains(Text("Error_TryAgain")));
            }
            finally
            {
                device.IsConnected = true;
                if (running)
                {
                    lost.Dispose();
                }
            }
        }

        [Fact]
        public void RefreshedPushTokenReachesTheServer()
        {
            using var phone = new PhoneSession(server);
            SignInNewRider(phone, "41000050");
            // Calls the Firebase token callback directly, as the system does when the token
            // changes.
            new SelvinoFirebaseIIDService().OnTokenRefresh();
            // The stored PushToken turning null is taken as the end of the upload; the profile is
            // read from the server only after that.
            phone.WaitFor(() => Preferences.Get("PushToken", null) == null, "the push token upload");
            Assert.Equal(FirebaseInstanceId.Instance.Token, ServerProfile(phone).PushIdentityName);
        }

        [Fact]
        public void ReceivedPushShowsAsAMessageOnTheMap()
        {
            using var phone = new PhoneSession(server);
            SignInNewRider(phone, "41000051");
            // The message goes straight to the messaging service; its text has to appear in a
            // visible InAppMessage on the map.
            new SelvinoFirebaseMessagingService().OnMessageReceived(new Firebase.Messaging.RemoteMessage("Your car is outside"));
            phone.WaitFor(() => phone.Elements().OfType<SharedForms.Controls.InAppMessage>().Any(m => m.IsVisible && m.Text == "Your car is outside"), "the message on the map");
            // A message with only a data payload shows nothing.
            new SelvinoFirebaseMessagingService().OnMessageReceived(new Firebase.Messaging.RemoteMessage(null));
            // With no assertion after it, Run only has to finish without an exception from the
            // data-only message.
            phone.Run();
        }

        [Fact]
        public void DeveloperSwitchesTheApiEndpoint()
        {
            // Binding to port 0 lets the system pick a free port; stopping the listener leaves an
            // address where nothing answers.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var closed = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/api/";
            listener.Stop();
            // beforeStart writes the preference before the app starts, so the app begins pointed
            // at the closed address.
            using var phone = new PhoneSession(server, beforeStart: _ => Preferences.Set("DeveloperEndpointPreference", closed));
            phone.WaitForPage<MainPage, MainPageViewModel>();
            phone.Tap(Text("Label_Agree"));
            phone.WaitForPage<PhoneNumberPage, PhoneNumberPageViewModel>();
            phone.Tap(Text("Label_UrlSettings"));
            var admin = phone.WaitForPage<AdminPage, AdminPageViewModel>();
            // The admin page has a single Entry, which takes the server's address before Custom
            // applies it.
            phone.Elements().OfType<Entry>().Single().Text = server.ApiAddress;
            phone.Tap("Custom");
            Assert.Equal(server.ApiAddress, admin.CurrentEndpoint);
            TapToolbarItem(phone, Text("Label_Close"));
            phone.WaitForPage<PhoneNumberPage, PhoneNumberPageViewModel>();
            phone.Type(Text("Placeholder_PhoneNumber"), "41000060");
            phone.Tap(Text("Next"));
            phone.WaitForPage<ConfirmSmsPage, ConfirmSmsPageViewModel>();
            // The SMS code shows the sign-in request reached the fixture's server rather than the
            // closed address, and the preference shows the new endpoint is stored.
            Assert.NotEmpty(server.SmsCodeFor("+4741000060"));
            Assert.Equal(server.ApiAddress, Preferences.Get("DeveloperEndpointPreference", null));
        }

        [Fact]
        public void RiderLogsOutFromTheMenuAndSignsBackIn()
        {
            using var phone = new PhoneSession(server);
            SignInNewRider(phone, "41000070");
            ((RootPageViewModel)phone.Page.BindingContext).MenuCommand.Execute();
            phone.WaitFor(() => phone.Elements().OfType<Label>().Any(l => l.Text == "Ola Nordmann"), "the rider's name in the menu");
            // Yes is queued for the log-out question before the tap that asks it.
            Phone.DialogAnswers.Enqueue(Text("Label_Yes"));
            phone.Tap(Text("Label_LogOut"));
            phone.WaitForPage<MainPage, MainPageViewModel>();
            Assert.Null(SharedApp.User);
            Assert.Null(Preferences.Get("AccessToken", null));
            // Without these two stored values a new start cannot sign in as in
            // SignedInRiderStartsAgainStraightOnTheMap.
            Assert.Null(Preferences.Get("SelvinoClient", null));

            // Signing in again with the registered number skips the profile form.
            Press(phone, Text("Label_Agree"));
            // Press and Fill act without waiting for the app to go idle, as in SignIn.
            phone.WaitFor(() => phone.Page is PhoneNumberPage, "the phone number page");
            Fill(phone, Text("Placeholder_PhoneNumber"), "41000070");
            Press(phone, Text("Next"));
            phone.WaitFor(() => phone.Page is ConfirmSmsPage, "the SMS code page");
            // The code is read from the shared fixture, which made a new one for this second
            // sign-in.
            Fill(phone, Text("Placeholder_SmsCode"), server.SmsCodeFor("+4741000070"));
            Press(phone, Text("Label_Confirm"));
            // The login closes onto the menu it was opened from, which shows the rider again.
            phone.WaitFor(() => SharedApp.IsUserDataInitialized && Application.Current.MainPage.Navigation.ModalStack.Count == 0, "the start page");
            phone.WaitFor(() => phone.Elements().OfType<Label>().Any(l => l.Text == "Ola Nordmann"), "the rider's name in the menu");
        }

        [Fact]
        public void RiderEditsTheProfileAndItsPicture()
        {
            // A unique file name keeps runs from overwriting each other's picture.
            var picture = Path.Combine(Path.GetTempPath(), "selvino-avatar-" + Guid.NewGuid() + ".png");
            File.WriteAllBytes(picture, new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3 });
            // The process-wide variable points at the file; it is cleared and the file deleted in
            // finally, so later tests never see it.
            Environment.SetEnvironmentVariable("SELVINO_PHOTO", picture);
            try
            {
                using var phone = new PhoneSession(server);
                SignInNewRider(phone, "41000080");
                OpenMenuItem(phone, Text("Profile"));
                var profile = phone.WaitForPage<ProfilePage, ProfilePageViewModel>();
                phone.WaitFor(() => !profile.IsLoading, "the profile");
                phone.Type(Text("Placeholder_GivenName"), "Per");
                phone.Tap(Text("Label_Save"));
                // The saved message is awaited before the server is read, so the save has finished
                // by then.
                phone.WaitFor(() => Phone.Dialogs.Any(d => d.Message == Text("UserProfileUpdated")), "the saved message");
                Assert.Equal("Per", ServerProfile(phone).GivenName);

                // Cleared, or the wait for the picture's saved message below would match the
                // earlier one at once.
                Phone.Dialogs.Clear();
                // Library is queued to answer the choice that the tap on the avatar opens.
                Phone.DialogAnswers.Enqueue(Text("Library"));
                // The avatar is the first Image on the page; its tap command is run directly.
                phone.Elements().OfType<Image>().First().GestureRecognizers.OfType<TapGestureRecognizer>().Single().Command.Execute(null);
                phone.WaitFor(() => Phone.Dialogs.Any(d => d.Message == Text("UserProfileUpdated")), "the saved picture");
                var url = ServerProfile(phone).ProfilePictureUrl;
                Assert.NotNull(url);
                // The page's avatar has to load from the very URL the server now stores.
                Assert.Equal(url, ((UriImageSource)profile.AvatarImage).Uri);
            }
            finally
            {
                Environment.SetEnvironmentVariable("SELVINO_PHOTO", null);
                File.Delete(picture);
            }
        }

        [Fact]
        public void RiderSchedulesAndCancelsTheAccountDeletion()
        {
            using var phone = new PhoneSession(server);
            SignInNewRider(phone, "41000090");
            OpenMenuItem(phone, Text("Label_Privacy"));
            var privacy = phone.WaitForPage<PrivacySettingsPage, PrivacySettingsPageViewModel>();
            // OK answers the confirmation that the delete tap asks for.
            Phone.DialogAnswers.Enqueue(Text("OK"));
            phone.Tap(Text("Label_DeleteAccount"));
            phone.WaitFor(() => privacy.AccountMarkedForDeletion, "the deletion date");
            var deletion = ServerProfile(phone).TimeOfDeletion;
            Assert.NotNull(deletion);
            // The label is built from the server's deletion time with the same dd.MMM format, so
            // app and server have to agree on the time.
            Assert.Contains(phone.Elements().OfType<Label>(), l => l.IsVisible && l.Text == Text("Label_AccountDeletedBy") + " " + deletion.Value.ToString("dd.MMM"));
            phone.Tap(Text("Label_CancelAccountDeletion"));
            phone.WaitFor(() => !privacy.AccountMarkedForDeletion, "the cancelled deletion");
            Assert.Null(ServerProfile(phone).TimeOfDeletion);
        }

        [Fact]
        public void HelpShowsTheServersFaq()
        {
            using var phone = new PhoneSession(server);
            SignInNewRider(phone, "41000100");
            OpenMenuItem(phone, Text("Label_Help"));
            var help = phone.WaitForPage<HelpPage, HelpPageViewModel>();
            // Both a source and the end of loading are awaited before the HTML is compared.
            phone.WaitFor(() => help.HtmlSource != null && !help.IsLoading, "the FAQ");
            Assert.Equal(ServerText("faq.html"), help.HtmlSource.Html);
        }

        /// <summary>
        /// From the welcome page to the page after the SMS code; a new number lands on RegisterUserProfile.
        /// Acts as soon as each page is there (no idle waits between steps): sign-in is the set-up of most tests.
        /// </summary>
        private void SignIn(PhoneSession phone, string number, BookingApiServer on = null)
        {
            phone.WaitFor(() => phone.Page is MainPage, "the welcome page");
            Press(phone, Text("Label_Agree"));
            phone.WaitFor(() => phone.Page is PhoneNumberPage, "the phone number page");
            Fill(phone, Text("Placeholder_PhoneNumber"), number);
            Press(phone, Text("Next"));
            phone.WaitFor(() => phone.Page is ConfirmSmsPage, "the SMS code page");
            // The code comes from the server the session uses: tests with a server of their own
            // pass it as on, the others fall back to the fixture; numbers get the +47 prefix the
            // page starts with.
            Fill(phone, Text("Placeholder_SmsCode"), (on ?? server).SmsCodeFor("+47" + number));
            Press(phone, Text("Label_Confirm"));
            phone.WaitFor(() => phone.Page is RegisterUserProfile, "the profile form");
        }

        /// <summary>
        /// Signs a new number in, registers Ola Nordmann and passes the onboarding: the rider is at the start page.
        /// </summary>
        private void SignInNewRider(PhoneSession phone, string number, BookingApiServer on = null)
        {
            SignIn(phone, number, on);
            Fill(phone, Text("Placeholder_GivenName"), "Ola");
            Fill(phone, Text("Placeholder_Surname"), "Nordmann");
            Fill(phone, Text("Placeholder_Email"), "ola@example.com");
            Press(phone, Text("Label_Confirm"));
            // The onboarding page type differs between brands, so it is recognised by its view
            // model.
            phone.WaitFor(() => phone.Page.BindingContext is OnboardingPageViewModel, "the onboarding");
            Press(phone, Text("Label_GetStarted"));
            // Both the RootPage's own loading and the app's user data have to be done before the
            // test goes on.
            phone.WaitFor(() => phone.Page.BindingContext is RootPageViewModel root && !root.IsLoading && SharedApp.IsUserDataInitialized, "the start page");
        }

        /// <summary>
        /// Takes the first visible button with exactly that text, under page when one is given;
        /// SendClicked raises Clicked without running the app, so callers wait afterwards, and
        /// First throws when no such button exists.
        /// </summary>
        private static void Press(PhoneSession phone, string text, Page page = null)
        {
            phone.Elements(page).OfType<Button>().First(b => b.IsVisible && b.Text == text).SendClicked();
        }

        private static void Fill(PhoneSession phone, string placeholder, string text)
        {
            // The first entry with that placeholder gets its text set directly, as typing would
            // leave it; First throws if the page has none.
            phone.Elements().OfType<Entry>().First(e => e.Placeholder == placeholder).Text = text;
        }

        /// <summary>
        /// Opens the side menu from the rider's start page and taps an item in it.
        /// </summary>
        private static void OpenMenuItem(PhoneSession phone, string text)
        {
            ((RootPageViewModel)phone.Page.BindingContext).MenuCommand.Execute();
            // Master holds the menu; the casts fail unless the main page is a MasterDetailPage and
            // the current page's view model a RootPageViewModel.
            Press(phone, text, ((MasterDetailPage)Application.Current.MainPage).Master);
        }

        private static void TapCell(PhoneSession phone, string text)
        {
            // Only the first ListView on the page is searched.
            var list = phone.Elements().OfType<ListView>().First();
            ITemplatedItemsList<Cell> items = list.TemplatedItems;
            // The list is read as grouped: each index below Count is a group, and GetGroup gives
            // its cells.
            for (var group = 0; group < items.Count; group++)
            {
                var cells = items.GetGroup(group);
                for (var row = 0; row < cells.Count; row++)
                {
                    if (cells[row] is TextCell cell && cell.Text.Trim() == text)
                    {
                        // NotifyRowTapped raises the row's tap as the list would for a finger, and
                        // Run lets the app handle it before returning.
                        list.NotifyRowTapped(group, row, cell);
                        phone.Run();
                        return;
                    }
                }
            }
            // No match fails the test and names the page, instead of leaving a later wait to time
            // out.
            Assert.Fail("No cell '" + text + "' on " + phone.Page.GetType().Name);
        }

        /// <summary>
        /// The signed-in user's profile as the server now holds it, fetched through the app's API client.
        /// </summary>
        private static SelvinoUserProfile ServerProfile(PhoneSession phone)
        {
            // ApiClient is the app's own client, so the request is made the way the app makes its
            // own, for the signed-in user.
            var reply = SharedApp.ApiClient.GetAsync("accounts/users/me");
            // Result is read only after WaitFor has seen the task complete, so it never blocks.
            phone.WaitFor(() => reply.IsCompleted, "the profile");
            // A refused request fails here with its status code rather than as a JSON error below.
            Assert.True(reply.Result.IsSuccessStatusCode, "GET accounts/users/me: " + reply.Result.StatusCode);
            return JsonConvert.DeserializeObject<SelvinoUserProfile>(reply.Result.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// A text the server stand-in serves from its data folder.
        /// </summary>
        private static string ServerText(string file) => File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", file));

        /// <summary>
        /// A NavigationPage stands for the page on top of its stack; any other page stands for
        /// itself.
        /// </summary>
        private static Page Shown(Page page) => page is NavigationPage navigation ? navigation.CurrentPage : page;

        private static void TapToolbarItem(PhoneSession phone, string text)
        {
            var item = phone.Page.ToolbarItems.FirstOrDefault(i => i.Text == text);
            Assert.True(item != null, "No toolbar item '" + text + "' on " + phone.Page.GetType().Name);
            ((IMenuItemController)item).Activate();
            phone.Run();
        }
    }
}
