/*
 * Shows the order history in a modal page and hands the chosen order back to the page below.
 */
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using Shared.Forms;
using SharedForms.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace selvino.ViewModels
{
    public class OrdersViewModel : ViewModelBase
    {
        public OrdersViewModel(INavigationService navigationService, IPageDialogService pageDialogService)
        : base(navigationService, pageDialogService)
        {
            ClosePageCommand = new DelegateCommand(ClosePage);
            SelectOrderCommand = new DelegateCommand<SelvinoOrder>(SelectOrder);
        }

        private async void SelectOrder(SelvinoOrder selectedOrder)
        {
            // Turned off and not turned back on, since the page then closes. The order id goes
            // back as a string, together with a "WaitingRoomOrderSelected" key whose value is
            // empty.
            CanExecuteCommand = false;

            await NavigationService.GoBackAsync(new NavigationParameters
            {
                {"OrderId", selectedOrder.Id.ToString()},
                {"WaitingRoomOrderSelected", ""}
            }, useModalNavigation: true);
        }

        public DelegateCommand ClosePageCommand { get; set; }
        public DelegateCommand<SelvinoOrder> SelectOrderCommand { get; set; }

        private List<SelvinoOrder> orders;

        public List<SelvinoOrder> Orders
        {
            get => orders;
            set => SetProperty(ref orders, value);
        }

        private async void ClosePage()
        {
            await NavigationService.GoBackAsync(useModalNavigation: true);
        }

        public async override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);

            // History is requested before the delays, so both run together. IsLoading is switched
            // on 600 ms in and off once the list arrives. Orders is set no earlier than 1.1
            // seconds after navigation.
            Task<List<SelvinoOrder>> ordersTask = SharedApp.AccountsService.GetOrderHistory();

            await Task.Delay(600);
            IsLoading = true;
            await Task.Delay(500);

            Orders = await ordersTask;
            
            IsLoading = false;
        }
    }
}
