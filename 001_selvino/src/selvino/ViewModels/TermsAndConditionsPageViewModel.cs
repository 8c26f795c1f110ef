/*
 * Shows terms and conditions text in a web view. The page starts in a loading state, fetches the
 * text from the shared accounts service on navigation, wraps it as HTML source and then clears the
 * loading flag. A close command navigates back and stays disabled during that navigation through
 * the observed CanExecuteCommand flag.
 */
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using System;
using Xamarin.Forms;

namespace selvino.ViewModels
{
    public class TermsAndConditionsPageViewModel : ViewModelBase
    {
        public TermsAndConditionsPageViewModel(INavigationService navigationService, IPageDialogService pageDialogService)
            : base(navigationService, pageDialogService)
        {
            this.IsLoading = true;

            ClosePageCommand = new DelegateCommand(ClosePage)
                .ObservesCanExecute(() => CanExecuteCommand);
        }

        private async void ClosePage()
        {
            // Disabling first stops repeated taps from starting a second back navigation while the
            // first is awaited.
            CanExecuteCommand = false;

            await NavigationService.GoBackAsync(null, true, true);

            CanExecuteCommand = true;
        }

        #region Properties
        public DelegateCommand ClosePageCommand { get; set; }

        private HtmlWebViewSource htmlSource;
        public HtmlWebViewSource HtmlSource
        {
            get { return htmlSource; }
            set { SetProperty(ref htmlSource, value); }
        }
        #endregion

        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);

            // IsLoading is cleared only after the fetched text has been assigned.
            HtmlSource = new HtmlWebViewSource
            {
                Html = await Shared.Forms.SharedApp.AccountsService.GetTermsAndConditionsText()
            };

            IsLoading = false;
        }
    }
}
