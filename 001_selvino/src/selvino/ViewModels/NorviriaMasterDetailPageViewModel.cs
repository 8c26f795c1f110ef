/*
 * Backs the driver master-detail menu; the name, placeholder avatar, version and endpoint are
 * computed from SharedApp on each read. It subscribes to LogoutEvent and UpdateUserEvent. On
 * logout it navigates to MainPage first, then stops location updates, clears the stored values and
 * the user, and finally refreshes the bound labels.
 */
namespace selvino.ViewModels
{
    using selvino.Helpers;
    using Prism.Commands;
    using Prism.Navigation;
    using Prism.Services;
    using Shared.Forms;
    using SharedForms.Events;
    using SharedForms.Resources;
    using Xamarin.Essentials;
    using Xamarin.Forms;

    public class NorviriaMasterDetailPageViewModel : ViewModelBase
    {
        public NorviriaMasterDetailPageViewModel(INavigationService navigationService, IPageDialogService pageDialogService) : base(navigationService, pageDialogService)
        {
            SharedApp.EventAggregator.GetEvent<LogoutEvent>().Subscribe(this.Logout);
            SharedApp.EventAggregator.GetEvent<UpdateUserEvent>().Subscribe(this.UpdateUserInfo);

            this.NavigateCommand = new DelegateCommand<string>(this.Navigation).ObservesCanExecute(() => this.CanExecuteCommand);

        }
        public DelegateCommand<string> NavigateCommand { get; }

        /// <summary>
        /// Name comes from DriverProfile while IsDeveloper reads Profile; with no user, null
        /// concatenation yields a single space.
        /// </summary>
        public string Name => SharedApp.User?.DriverProfile?.GivenName + " " + SharedApp.User?.DriverProfile?.Surname;

        public string AvatarImage => "CameraPlaceholder.png";
            
        public string AppVersionLabel => $"{LocalizationHelper.GetLocalizedString("Label_Version")} {SharedApp.AppVersion}";

        public bool IsDeveloper => SharedApp.User?.Profile?.IsDeveloper == true;

        public string AppEndpointLabel => SharedApp.ServiceConnectionUrl;
        private void Navigation(string parameters)
        {
        }

        /// <summary>
        /// Navigation happens before state is cleared, so MainPage is already shown when
        /// SharedApp.User becomes null; the closing UpdateUserInfo then makes bound labels show the
        /// emptied values.
        /// </summary>
        private async void Logout()
        {
            await this.NavigationService.NavigateAsync("PrismNavigationPage/MainPage", useModalNavigation: true, animated: false);

            await GeoLocatorHelper.StopLocationListeningAsync();

            SharedApp.StorageService.RemoveValue("AccessToken");
            SharedApp.StorageService.RemoveValue("SelvinoClient");
            SharedApp.StorageService.RemoveValue("PushToken");

            SharedApp.User = null;
            SharedApp.IsUserDataInitialized = false;

            this.UpdateUserInfo();
        }
        private void UpdateUserInfo()
        {
            // Notifications are posted to the main thread, whichever thread the event or the
            // logout continuation runs on.
            Device.BeginInvokeOnMainThread(() =>
            {
                this.RaisePropertyChanged(nameof(this.Name));
                this.RaisePropertyChanged(nameof(this.AvatarImage));
                this.RaisePropertyChanged(nameof(this.IsDeveloper));
                this.RaisePropertyChanged(nameof(this.AppVersionLabel));
                this.RaisePropertyChanged(nameof(this.AppEndpointLabel));
            });
        }
    }
}
