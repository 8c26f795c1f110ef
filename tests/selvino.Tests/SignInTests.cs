/*
 * Drives the app's SMS sign-in through the UI against a BookingApiServer that both tests share:
 * agree on the main page, enter a phone number, then type the code the server issued for that
 * number. One test enters the right code at once and expects the profile page and a stored access
 * token. The other types a wrong code first, expects to stay on the code page with no token, and
 * then enters the right code.
 */
using selvino.ViewModels;
using selvino.Views;
using Shared.Forms;
using SharedForms.Resources;
using Xunit;

namespace selvino.Tests
{
    /// <summary>
    /// Both tests get the same server instance from the class fixture, so each uses its own phone
    /// number.
    /// </summary>
    public class SignInTests : IClassFixture<BookingApiServer>
    {
        private readonly BookingApiServer server;

        public SignInTests(BookingApiServer server)
        {
            this.server = server;
        }

        private static string Text(string key) => LocalizationHelper.GetLocalizedString(key);

        [Fact]
        public void NewRiderSignsInWithTheSmsCodeAndIsAskedForAProfile()
        {
            using var phone = new PhoneSession(server);
            phone.WaitForPage<MainPage, MainPageViewModel>();
            phone.Tap(Text("Label_Agree"));
            phone.WaitForPage<PhoneNumberPage, PhoneNumberPageViewModel>();
            phone.Type(Text("Placeholder_PhoneNumber"), "41234567");
            phone.Tap(Text("Next"));
            phone.WaitForPage<ConfirmSmsPage, ConfirmSmsPageViewModel>();
            // The server keys codes by the full number: +47 followed by the eight digits typed.
            phone.Type(Text("Placeholder_SmsCode"), server.SmsCodeFor("+4741234567"));
            phone.Tap(Text("Label_Confirm"));
            phone.WaitForPage<RegisterUserProfile, RegisterUserProfileViewModel>();
            // A token exists only once the server has accepted the code.
            Assert.NotNull(SharedApp.User.AccessToken.AccessToken);
        }

        [Fact]
        public void WrongSmsCodeKeepsTheRiderOnTheCodePage()
        {
            using var phone = new PhoneSession(server);
            phone.WaitForPage<MainPage, MainPageViewModel>();
            phone.Tap(Text("Label_Agree"));
            phone.WaitForPage<PhoneNumberPage, PhoneNumberPageViewModel>();
            phone.Type(Text("Placeholder_PhoneNumber"), "41234568");
            phone.Tap(Text("Next"));
            var confirm = phone.WaitForPage<ConfirmSmsPage, ConfirmSmsPageViewModel>();
            var code = server.SmsCodeFor("+4741234568");
            // Picks a code that can't match: if the real one is "0000", "1111" is typed, otherwise
            // "0000".
            phone.Type(Text("Placeholder_SmsCode"), code == "0000" ? "1111" : "0000");
            phone.Tap(Text("Label_Confirm"));
            // CanNavigate turning true again marks that the refused code has been handled, so the
            // checks that follow don't run too early.
            phone.WaitFor(() => confirm.CanNavigate, "the refused code");
            Assert.IsType<ConfirmSmsPage>(phone.Page);
            Assert.Null(SharedApp.User.AccessToken);
            // The same page must still take the right code after a refusal.
            phone.Type(Text("Placeholder_SmsCode"), code);
            phone.Tap(Text("Label_Confirm"));
            phone.WaitForPage<RegisterUserProfile, RegisterUserProfileViewModel>();
        }
    }
}
