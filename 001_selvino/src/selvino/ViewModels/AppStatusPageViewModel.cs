/*
 * Shows the service-status message while the app is out of service and closes itself once that
 * changes. OnNavigatedTo loads the current StatusMessage into HtmlSource. Each published
 * configuration update then either closes the page or swaps in the new message.
 */
using System;
using System.ComponentModel;
using selvino.Services;
using Prism.Navigation;
using Prism.Services;
using PropertyChanged;
using Rg.Plugins.Popup.Contracts;
using Shared.Forms;
using SharedForms.Events;
using SharedForms.Helpers;
using Xamarin.Forms;

namespace selvino.ViewModels
{
    public class AppStatusPageViewModel : ViewModelBase, INotifyPropertyChanged
    {
        private HtmlWebViewSource htmlSource;
        private readonly Prism.Events.SubscriptionToken appConfigurationSubscription;
        public AppStatusPageViewModel(INavigationService navigationService, IPageDialogService pageDialogService) : base(navigationService, pageDialogService)
        {
            appConfigurationSubscription = SharedApp.EventAggregator.GetEvent<AppConfigurationUpdate>().Subscribe(UpdateAppConfiguration);
        }

        /// <summary>
        /// A closed status page no longer follows the configuration, so it cannot close another page.
        /// </summary>
        public override void Destroy()
        {
            SharedApp.EventAggregator.GetEvent<AppConfigurationUpdate>().Unsubscribe(appConfigurationSubscription);
        }

        private void UpdateAppConfiguration(Services.AppConfiguration appConfiguration)
        {
            // Any status other than OutOfService closes the page modally.
            if (appConfiguration.Status != AppStatus.OutOfService)
            {
                NavigationService.GoBackAsync(useModalNavigation: true);
                return;
            }

            // Changes Html on the existing source, which relies on OnNavigatedTo having created it
            // first. The HtmlSource reference stays the same, so its change is raised by hand.
            HtmlSource.Html = appConfiguration.StatusMessage;
            RaisePropertyChanged("HtmlSource");
        }

        public HtmlWebViewSource HtmlSource
        {
            get => htmlSource;
            set => SetProperty(ref htmlSource, value);
        }

        public override void OnNavigatedTo(INavigationParameters param)
        {
            base.OnNavigatedTo(param);

            HtmlSource = new HtmlWebViewSource
            {
                Html = SharedApp.AppConfiguration.StatusMessage
            };
        }
    }
}
