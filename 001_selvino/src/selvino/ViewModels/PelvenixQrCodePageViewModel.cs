/*
 * Shows a QR code page whose URL arrives as the QrCodeUrl navigation parameter through
 * AutoInitialize. Screen brightness is set to 1.0 when the view model is created and restored
 * through ResetBrightness when the page is navigated away from.
 */
using Prism.AppModel;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using SharedForms.DependecyServices;

namespace selvino.ViewModels
{
    public class PelvenixQrCodePageViewModel : ViewModelBase
    {
        private readonly INativePlatformService nativePlatformService;
        private string qrCodeUrl;

        public PelvenixQrCodePageViewModel(INavigationService navigationService, IPageDialogService pageDialogService,
            INativePlatformService nativePlatformService) :
            base(navigationService, pageDialogService)
        {
            this.nativePlatformService = nativePlatformService;
            // Applied at construction, before any navigation event, and undone only in
            // OnNavigatedFrom.
            nativePlatformService.SetBrightness(1.0f);

            GoBackCommand = new DelegateCommand(GoBack).ObservesCanExecute(() => CanExecuteCommand);
        }

        private async void GoBack()
        {
            await NavigationService.GoBackAsync();
        }

        [AutoInitialize("QrCodeUrl")]
        public string QrCodeUrl
        {
            get => qrCodeUrl;
            set => SetProperty(ref qrCodeUrl, value);
        }
        public DelegateCommand GoBackCommand { get; }

        public override void OnNavigatedFrom(INavigationParameters parameters)
        {
            nativePlatformService.ResetBrightness();
        }
    }
}
