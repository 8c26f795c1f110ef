/*
 * Keeps the payment window page in step with two events: a busy flag that drives IsLoading and a
 * close request that navigates back. Both handlers move their work onto the main thread with
 * Device.BeginInvokeOnMainThread, so the UI-bound changes run there whatever thread publishes.
 */
using System;
using Prism.Navigation;
using Prism.Services;
using Shared.Forms;
using Shared.Forms.Events;
using Xamarin.Forms;

namespace selvino.ViewModels
{
    public class DibsPaymentWindowPageViewModel : ViewModelBase
    {
        public DibsPaymentWindowPageViewModel(INavigationService navigationService, IPageDialogService pageDialogService) : base(navigationService, pageDialogService)
        {
            SharedApp.EventAggregator.GetEvent<DibsIsBusyEvent>().Subscribe(SetIsLoading);
            SharedApp.EventAggregator.GetEvent<ClosePaymentWindowEvent>().Subscribe(ClosePaymentWindow);
        }

        private void ClosePaymentWindow()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                NavigationService.GoBackAsync();
            });
        }

        private void SetIsLoading(bool isBusy)
        {
            
          
            Device.BeginInvokeOnMainThread(() => 
            {
                IsLoading = isBusy;
            });

        }
    }
}
