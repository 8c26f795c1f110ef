using System;
using Prism.Commands;

namespace selvino.ViewModels
{
    /// <summary>
    /// The card of an order on its way, shown on the map screen. The page slides the card when
    /// TranslateActiveOrderItemEvent fires; opening it shows the order in the waiting room.
    /// </summary>
    public class ActiveOrderViewModel
    {
        private readonly RootPageViewModel rootPageViewModel;
        private bool isExpanded;

        public ActiveOrderViewModel(RootPageViewModel rootPageViewModel)
        {
            this.rootPageViewModel = rootPageViewModel;
            ToggleExpandCommand = new DelegateCommand(ToggleExpand);
            OpenOrderCommand = new DelegateCommand(OpenOrder);
        }

        /// <summary>
        /// True asks the page to expand the card, false to collapse it.
        /// </summary>
        public event EventHandler<bool> TranslateActiveOrderItemEvent;

        public Guid Id { get; set; }
        public string FromAddressLabel { get; set; }
        public string ToAddressLabel { get; set; }
        public string BookingNumber { get; set; }
        public string CarId { get; set; }
        public string DisplayName { get; set; }

        public DelegateCommand ToggleExpandCommand { get; }
        public DelegateCommand OpenOrderCommand { get; }

        private void ToggleExpand()
        {
            isExpanded = !isExpanded;
            TranslateActiveOrderItemEvent?.Invoke(this, isExpanded);
        }

        private async void OpenOrder()
        {
            await rootPageViewModel.OpenWaitingRoom(Id.ToString());
        }
    }
}
