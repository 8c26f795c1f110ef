/*
 * Shows the privacy text, fetched as HTML from the accounts service, in a web view source. Loading
 * is on from construction until the text arrives in OnNavigatedTo. The close command goes back
 * modally and is disabled through CanExecuteCommand while that runs.
 */
using System;
using Prism.Navigation;
using Prism.Commands;
using Prism.Services;
using SharedForms.ViewModels;
using Microsoft.AppCenter.Crashes;

using Xamarin.Forms;
using Shared.Forms;

namespace selvino.ViewModels
{
    public class PrivacyPageViewModel : ViewModelBase
    {
        HtmlWebViewSource htmlSource;

        

        public HtmlWebViewSource HtmlSource { get => htmlSource; set => SetProperty(ref htmlSource, value); }

        public PrivacyPageViewModel(INavigationService navigationService, IPageDialogService pageDialogService)
            : base(navigationService, pageDialogService)
        {
            IsLoading = true;
            ClosePageCommand = new DelegateCommand(ClosePage).ObservesCanExecute(() => CanExecuteCommand);
        }

        async void ClosePage()
        {
            CanExecuteCommand = false;
            _ = await NavigationService.GoBackAsync(useModalNavigation: true, animated: true);
            CanExecuteCommand = true;
        }

        public DelegateCommand ClosePageCommand { get; set; }

        /// <summary>
        /// As async void, the page may show before the fetch finishes; IsLoading stays true until
        /// the HTML is assigned.
        /// </summary>
        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);

            HtmlSource = new HtmlWebViewSource
            {
                Html = await SharedApp.AccountsService.GetPrivacyText()
            };

            IsLoading = false;
        }
    }
}
