/*
 * Collects a country code and phone number, asks the accounts service to send an SMS code, and on
 * success opens the confirm page with the full number as "PhoneNumber". The country code starts as
 * "+47" and is replaced when the modal country picker navigates back with a CountryCode parameter.
 * A developer flag read from storage decides whether extra commands are shown; those clear the
 * stored access token or device client, or open the admin page. The send command is disabled while
 * the request runs.
 */
using System;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using SharedForms;
using SharedForms.Helpers;
using SharedForms.Resources;
using Shared.Forms;
using System.Threading.Tasks;
using selvino.Views;

namespace selvino.ViewModels
{
    public class PhoneNumberPageViewModel : ViewModelBase
    {
        bool canNavigateToSMSPage;
        string errorLabel;
        string phoneNumber;
        /// <summary>
        /// Default used until the country picker returns another code.
        /// </summary>
        string countryCode = "+47";

        public bool CanNavigateToSMSPage { get => canNavigateToSMSPage; set => SetProperty(ref canNavigateToSMSPage, value); }
        public DelegateCommand ClearStoredUserAuthCommand { get; }
        public DelegateCommand<string> CountrySelectedCommand { get; }
        public DelegateCommand NavigateNextCommand { get; }
        public DelegateCommand UrlSettingsCommand { get; }
        public DelegateCommand SelectCountryCodeCommand { get; }
        public DelegateCommand ClearStoredUserDeviceCommand { get; }
        public string ErrorLabel { get => errorLabel; set => SetProperty(ref errorLabel, value); }
        public bool IsDeveloper { get; private set; }
        public string PhoneNumber { get => phoneNumber; set => SetProperty(ref phoneNumber, value); }
        public string CountryCode { get => countryCode; set => SetProperty(ref countryCode, value); }
        /// <summary>
        /// Plain concatenation with no trimming or separators, e.g. "+47" and "12345678" give
        /// "+4712345678"; this exact string is sent and forwarded.
        /// </summary>
        public string FullPhoneNumber { get => CountryCode + PhoneNumber; }

        public PhoneNumberPageViewModel(INavigationService navigationService, IPageDialogService pageDialogService)
            : base(navigationService, pageDialogService)
        {
            NavigateNextCommand = new DelegateCommand(NavigateToSmsPage).ObservesCanExecute(() => CanNavigateToSMSPage);
            CanNavigateToSMSPage = true;
            ClearStoredUserAuthCommand = new DelegateCommand(ClearStoredUserAuth);
            ClearStoredUserDeviceCommand = new DelegateCommand(ClearStoredUserDevice);
            UrlSettingsCommand = new DelegateCommand(UrlSettings);
            SelectCountryCodeCommand = new DelegateCommand(SelectCountryCode);
        }

        async void SelectCountryCode()
        {
            await NavigationService.NavigateAsync($"{nameof(PrismNavigationPage)}/{nameof(SelectCountryCodePage)}", useModalNavigation: true);
        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);

            // The check keeps the current code when this page is reached without a CountryCode
            // parameter, e.g. on first arrival.
            if (parameters.ContainsKey(nameof(CountryCode)))
            {
                CountryCode = parameters.GetValue<string>(nameof(CountryCode));
            }

            // The flag is read off the UI thread; IsDeveloper has a plain setter, so the change
            // event has to be raised by hand for the view to update.
            Task.Run(async () =>
            {
                IsDeveloper = await SharedApp.StorageService.GetStoredValueAsBoolAsync("IsDeveloperPreference");
                RaisePropertyChanged(nameof(IsDeveloper));
            });
        }

        void ClearStoredUserAuth()
        {
            // RemoveValue's result only picks which alert to show; the alert is not awaited.
            if (SharedApp.StorageService.RemoveValue("AccessToken"))
            {
                PageDialogService.DisplayAlertAsync(LocalizationHelper.GetLocalizedString("Success"), "", "Ok");
            }
            else
            {
                PageDialogService.DisplayAlertAsync(LocalizationHelper.GetLocalizedString("Failed"), "", "Ok");
            }
        }

        void ClearStoredUserDevice()
        {
           if (SharedApp.StorageService.RemoveValue("SelvinoClient"))
            {
                // Clearing the in-memory device client as well makes the confirm page create a new
                // device on the next login, not only after a restart.
                if (SharedApp.User?.DeviceClient != null)
                {
                    SharedApp.User.DeviceClient = null;
                }
                PageDialogService.DisplayAlertAsync(LocalizationHelper.GetLocalizedString("Success"), "", "Ok");
            }
            else
            {
                PageDialogService.DisplayAlertAsync(LocalizationHelper.GetLocalizedString("Failed"), "", "Ok");
            }
        }

        async void NavigateToSmsPage()
        {
            CanNavigateToSMSPage = false;
            IsLoading = true;
            // When sending fails, the page stays put and only the loading and command flags are
            // reset.
            if (await SharedApp.AccountsService.SendSmsCode(FullPhoneNumber))
            {
                var navParams = new NavigationParameters
                {
                    { "PhoneNumber", FullPhoneNumber }
                };

                await NavigationService.NavigateAsync(nameof(ConfirmSmsPage), navParams);
            }
            IsLoading = false;
            CanNavigateToSMSPage = true;
        }

        async void UrlSettings()
        {
            // The admin page opens modally inside a navigation page, named here by a literal
            // string rather than nameof.
            await NavigationService.NavigateAsync($"PrismNavigationPage/{nameof(AdminPage)}", useModalNavigation: true);
        }
    }
}
