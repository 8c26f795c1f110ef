/*
 * Shows the FAQ as HTML in a modal page, with a loading state while the text is fetched.
 */
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using System;
using System.Threading.Tasks;
using Shared.Forms;
using Xamarin.Forms;

namespace selvino.ViewModels
{
    public class HelpPageViewModel : ViewModelBase
    {
        public HelpPageViewModel(INavigationService navigationService, IPageDialogService pageDialogService)
        : base(navigationService, pageDialogService)
        {
            IsLoading = true;
            ClosePageCommand = new DelegateCommand(ClosePage)
                .ObservesCanExecute(() => CanExecuteCommand);
        }

        private async void ClosePage()
        {
            // CanExecuteCommand drives the command's CanExecute, so further taps are refused while
            // going back is in progress.
            CanExecuteCommand = false;
            await NavigationService.GoBackAsync(useModalNavigation: true);
            CanExecuteCommand = true;
        }

        public DelegateCommand ClosePageCommand { get; set; }

        private HtmlWebViewSource htmlSource;

        public HtmlWebViewSource HtmlSource
        {
            get => htmlSource;
            set => SetProperty(ref htmlSource, value);
        }

        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);

            // The request starts before the delays, so fetching overlaps them. Content appears
            // after at least 1.1 seconds, and IsLoading is set again at 600 ms.
            Task<string> contentTask = SharedApp.AccountsService.GetFAQText();

            await Task.Delay(600);
            IsLoading = true;
            await Task.Delay(500);

            var faqContent =await contentTask;

            HtmlSource = new HtmlWebViewSource { Html = faqContent};

            IsLoading = false;
        }
    }
}
