/*
 * Backs the side menu. It shows the user's name, avatar, version and endpoint, shows or hides menu
 * entries by app package and payment configuration, and routes menu taps to modal pages. The
 * constructor subscribes to the logout, user-update and configuration events on the shared event
 * aggregator, so any of these can change the menu from elsewhere in the app. Logging out, whether
 * from the menu or through LogoutEvent, asks the user to confirm when a profile exists. It then
 * clears stored credentials and session state in CleanUp before replacing the master-detail page
 * with MainPage.
 */
namespace selvino.ViewModels
{
    using System.Threading.Tasks;
    using selvino.Helpers;
    using selvino.Services;
    using Prism.Commands;
    using Prism.Navigation;
    using Prism.Services;
    using Shared.Forms;
    using Shared.Forms.Services;
    using SharedForms.Events;
    using SharedForms.Resources;
    using Xamarin.Forms;

    public class MasterPageViewModel : ViewModelBase
    {
        private bool isPaymentMenuVisible;

        public MasterPageViewModel(INavigationService navigationService, IPageDialogService pageDialogService) : base(navigationService, pageDialogService)
        {
            SharedApp.EventAggregator.GetEvent<LogoutEvent>().Subscribe(this.Logout);
            SharedApp.EventAggregator.GetEvent<UpdateUserEvent>().Subscribe(this.UpdateUserInfo);
            SharedApp.EventAggregator.GetEvent<AppConfigurationUpdate>().Subscribe(this.UpdateAppConfiguration);

            this.NavigateCommand = new DelegateCommand<string>(this.Navigation).ObservesCanExecute(() => this.CanExecuteCommand);
        }

        private void UpdateAppConfiguration(AppConfiguration config)
        {
            // IsPaymentMenuVisible has a backing field and raises its own change notification,
            // unlike the computed properties below.
            this.IsPaymentMenuVisible = config.IsPaymentEnabled;
        }

        /// <summary>
        /// Orders is hidden for exactly the two packages that show receipts or Miritec orders
        /// instead.
        /// </summary>
        public bool IsOrdersVisible
        {
            get
            {
                if (SharedApp.AppName == "no.melmetia.tromsplass" || SharedApp.AppName == "no.melmetia.miritec")
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }

        /// <summary>
        /// True only for the package that IsOrdersVisible hides, so the Orders and Receipts entries
        /// are never visible together.
        /// </summary>
        public bool IsReceiptsVisible
        {
            get
            {
                if (SharedApp.AppName == "no.melmetia.tromsplass")
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// True only for the other package hidden from Orders; none of these three visibility flags
        /// raises a change notification.
        /// </summary>
        public bool IsMiritecOrdersVisible
        {
            get
            {
                if (SharedApp.AppName == "no.melmetia.miritec")
                {
                    return true;
                }

                return false;
            }
        }

        public DelegateCommand<string> NavigateCommand { get; }

        /// <summary>
        /// String concatenation treats null as empty, so with no user or profile Name is a single
        /// space rather than null.
        /// </summary>
        public string Name => SharedApp.User?.Profile?.GivenName + " " + SharedApp.User?.Profile?.Surname;

        /// <summary>
        /// Falls back to the bundled placeholder image when the user, the profile or the picture
        /// URL is null.
        /// </summary>
        public ImageSource AvatarImage => SharedApp.User?.Profile?.ProfilePictureUrl == null ? ImageSource.FromFile("CameraPlaceholder.png") : ImageSource.FromUri(SharedApp.User.Profile.ProfilePictureUrl);
        public string AppVersionLabel => $"{LocalizationHelper.GetLocalizedString("Label_Version")} {SharedApp.AppVersion}";

        /// <summary>
        /// Comparing with true turns a missing user or profile (null) into false.
        /// </summary>
        public bool IsDeveloper => SharedApp.User?.Profile?.IsDeveloper == true;

        public bool IsPaymentMenuVisible
        {
            get => this.isPaymentMenuVisible;
            set => this.SetProperty(ref this.isPaymentMenuVisible, value);
        }

        public string AppEndpointLabel => SharedApp.ServiceConnectionUrl;

        /// <summary>
        /// Maps each menu key to a modal page; an unknown key navigates nowhere but still toggles
        /// CanExecuteCommand. Logout is async void, so this method does not wait for its
        /// confirmation dialog and re-enables commands as soon as Logout reaches its first await.
        /// </summary>
        private async void Navigation(string parameters)
        {
            this.CanExecuteCommand = false;

            if (parameters == "Logout")
            {
                this.Logout();
            }
            else if (parameters == "Settings")
            {
                await this.NavigationService.NavigateAsync("PrismNavigationPage/ProfilePage", useModalNavigation: true);
            }
            else if (parameters == "Payments")
            {
                await this.NavigationService.NavigateAsync("PrismNavigationPage/PaymentCardsPage", useModalNavigation: true);
            }
            else if (parameters == "Help")
            {
                await this.NavigationService.NavigateAsync("PrismNavigationPage/HelpPage", useModalNavigation: true);
            }
            else if (parameters == "Orders")
            {
                await this.NavigationService.NavigateAsync("PrismNavigationPage/OrdersPage", useModalNavigation: true);
            }
            else if (parameters == "PelvenixReceipts")
            {
                await this.NavigationService.NavigateAsync("PrismNavigationPage/PelvenixReceiptsPage", useModalNavigation: true);
            }
            else if (parameters == "MiritecOrders")
            {
                await this.NavigationService.NavigateAsync("PrismNavigationPage/MiritecOrdersPage", useModalNavigation: true);
            }
            else if (parameters == "Driver")
            {
                await this.NavigationService.NavigateAsync("PrismNavigationPage/DriverDashboardPage", useModalNavigation: true);
            }
            else if (parameters == "Privacy")
            {
                await this.NavigationService.NavigateAsync("PrismNavigationPage/PrivacySettingsPage", useModalNavigation: true);
            }

            this.CanExecuteCommand = true;
        }

        /// <summary>
        /// Without a profile there is nothing to confirm, so cleanup runs at once; otherwise it
        /// runs only if the user answers yes, with commands disabled meanwhile. This handler also
        /// serves LogoutEvent, so publishing that event shows the same dialog.
        /// </summary>
        private async void Logout()
        {
            if (SharedApp.User?.Profile == null)
            {
                await CleanUp();
                return;
            }

            if (await this.PageDialogService.DisplayAlertAsync(LocalizationHelper.GetLocalizedString("Label_LogOut"), LocalizationHelper.GetLocalizedString("Profile_LogOutAlert"), LocalizationHelper.GetLocalizedString("Label_Yes"), LocalizationHelper.GetLocalizedString("Label_No")))
            {
                this.CanExecuteCommand = false;
                await CleanUp();
                this.CanExecuteCommand = true;
            }
        }

        /// <summary>
        /// Removes the three stored values, pauses jobs, drops the user, resets the shared HTTP
        /// client and stops location updates before any navigation, so MainPage appears with
        /// SharedApp.User null and those values gone.
        /// </summary>
        private async Task CleanUp() {
            SharedApp.StorageService.RemoveValue("AccessToken");
            SharedApp.StorageService.RemoveValue("SelvinoClient");
            SharedApp.StorageService.RemoveValue("PushToken");

            JobHelper.PauseAllJobs();

            SharedApp.User = null;
            SharedApp.IsUserDataInitialized = false;

            OauthHttpClient.ClearHttpClientInstance();

            await GeoLocatorHelper.StopLocationListeningAsync();

            // First, close the current master detail page
            await NavigationService.GoBackAsync(useModalNavigation: true);

            // Second, open the MainMaster page
            await NavigationService.NavigateAsync("PrismNavigationPage/MainPage", useModalNavigation: true);

        }

        /// <summary>
        /// These properties read SharedApp on every get and have no fields, so bindings see new
        /// values only when these notifications are raised; the visibility flags are not refreshed
        /// here.
        /// </summary>
        private void UpdateUserInfo()
        {
                this.RaisePropertyChanged(nameof(this.Name));
                this.RaisePropertyChanged(nameof(this.AvatarImage));
                this.RaisePropertyChanged(nameof(this.IsDeveloper));
                this.RaisePropertyChanged(nameof(this.AppVersionLabel));
                this.RaisePropertyChanged(nameof(this.AppEndpointLabel));
        }
    }
}
