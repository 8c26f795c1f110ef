/*
 * Shows one receipt passed in by navigation and lets the user open its QR code or cancel the
 * order. Setting SelectedReceipt derives CanCancel, IsWheelchairVisible and the status text. After
 * the service confirms a cancellation, ExecuteCancel updates the receipt and those values locally.
 * Errors are shown through ShowMessage, and each command is disabled through CanExecuteCommand
 * while its work runs.
 */
using System;
using System.Collections.Generic;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using SharedForms.Events;
using SharedForms.Resources;
using selvino.Services;
using SharedForms.Models;
using Xamarin.Essentials;
using Prism.AppModel;
using Shared.Forms.Models;

namespace selvino.ViewModels
{
    public class SingleReceiptPageViewModel : ViewModelBase
    {
        public DelegateCommand CancelTripCommand { get; }
        public DelegateCommand GoBackCommand { get; }
        public DelegateCommand<object> QrTappedCommand { get; }

        public SingleReceiptPageViewModel(INavigationService navigationService, IPageDialogService pageDialogService) : base(navigationService, pageDialogService)
        {
            CancelTripCommand = new DelegateCommand(ExecuteCancel).ObservesCanExecute(() => CanExecuteCommand);
            QrTappedCommand = new DelegateCommand<object>(ExpandQR).ObservesCanExecute(() => CanExecuteCommand);
            GoBackCommand = new DelegateCommand(GoBack).ObservesCanExecute(() => CanExecuteCommand);
            // Notifies once at construction; the receipt itself arrives later through the
            // "SelectedReceipt" parameter.
            RaisePropertyChanged(nameof(SelectedReceipt));
       }

        private async void GoBack()
        {
            await NavigationService.GoBackAsync();
        }

        /// <summary>
        /// The command parameter is forwarded as "QrCodeUrl" unchanged, whatever its type.
        /// </summary>
        private async void ExpandQR(object obj)
        {
            CanExecuteCommand = false;
            await NavigationService.NavigateAsync("PelvenixQrCodePage", ("QrCodeUrl", obj));
            CanExecuteCommand = true;
        }

        private async void ExecuteCancel()
        {
            CanExecuteCommand = false;

            // Only a booked order more than 1.5 hours before departure reaches the confirmation
            // dialog, and the service call runs only if the user answers yes.
            if (CanCancel)
            {
                if (await PageDialogService.DisplayAlertAsync(LocalizationHelper.GetLocalizedString("CancelOrder"), LocalizationHelper.GetLocalizedString("Order_ConfirmCancel"), LocalizationHelper.GetLocalizedString("Label_Yes"), LocalizationHelper.GetLocalizedString("Label_No")))
                {
                    IsLoading = true;
                    if (await PelvenixService.CancelOrder(SelectedReceipt.OrderNumber))
                    {
                        // The status is changed locally after a successful call, so the label and
                        // cancel state update without reloading the receipt.
                        SelectedReceipt.OrderStatus = PelvenixOrderStatus.Cancelled;
                        CanCancel = false;
                        RaisePropertyChanged(nameof(OrderStatusLabel));
                    }
                    else
                    {
                        ShowMessage(new ErrorModel() { DisplayError = LocalizationHelper.GetLocalizedString("Error_CancelOrder"), AutoHideMessage = false, Categories = new System.Collections.Generic.List<ErrorCategory>() { ErrorCategory.Alert } });
                    }
                    IsLoading = false;
                }
            }
            else
            {
                // When cancelling is not allowed, this message appears only while departure is
                // still more than 1.5 hours away, which means the order is no longer booked;
                // within that window nothing is shown.
                if (SelectedReceipt.DepartureTime > DateTime.Now.AddHours(1.5))
                {
                    ShowMessage(new ErrorModel() { DisplayError = LocalizationHelper.GetLocalizedString("Error_CantCancelTime"), AutoHideMessage = false, Categories = new System.Collections.Generic.List<ErrorCategory>() { ErrorCategory.Alert } });
                }
            }
            // Reached on every path, so the commands are re-enabled even after the user declines
            // the dialog.
            CanExecuteCommand = true;
        }

        private bool canCancel; 
        public bool CanCancel { get => canCancel; set => this.SetProperty(ref canCancel, value); }

        private bool isWheelchairVisible;
        public bool IsWheelchairVisible { get => isWheelchairVisible; set => this.SetProperty(ref isWheelchairVisible, value); }

        public string OrderNumber { get; set; }

        private PelvenixReceipt selectedReceipt;
        [AutoInitialize("SelectedReceipt", true)]
        public PelvenixReceipt SelectedReceipt
        {
            get
            {
                return selectedReceipt;
            }
            // The value must not be null, since the derived flags read it directly. For example,
            // with departure at 14:00 and the time now 12:00, the limit is 13:30, so a booked
            // order can be cancelled; at 12:45 the limit becomes 14:15 and it cannot. The
            // condition is evaluated only when the receipt is set, not as time passes.
            set
            {
                this.SetProperty(ref selectedReceipt, value);
                //Check if its within 1.5 hours to the departure if so, display error label instead of cancel button
                CanCancel = (SelectedReceipt.OrderStatus == PelvenixOrderStatus.Booked && SelectedReceipt.DepartureTime > DateTime.Now.AddHours(1.5));
                IsWheelchairVisible = SelectedReceipt.NoOfPassengersWithWheelchair > 0;

                RaisePropertyChanged(nameof(OrderStatusLabel));
            }
        }

        private string orderStatusLabel;
        public string OrderStatusLabel
        {
            // Computed from the receipt status on each read, returning null for a missing receipt
            // or for a status without a label.
            get
            {
                switch (SelectedReceipt?.OrderStatus)
                {
                    case PelvenixOrderStatus.Booked:
                        return LocalizationHelper.GetLocalizedString("Label_Booked");
                    case PelvenixOrderStatus.Finished:
                        return LocalizationHelper.GetLocalizedString("Label_Finished");
                    case PelvenixOrderStatus.Cancelled:
                        return LocalizationHelper.GetLocalizedString("Label_Canceled");
                }
                return null;
            }
            set
            {
                this.SetProperty(ref orderStatusLabel, value);
            }
        }

        /// <summary>
        /// Alert-category errors open a dialog with an empty title. Others are published as a toast
        /// event, with IsDeveloper false when no user or profile is loaded.
        /// </summary>
        private async void ShowMessage(ErrorModel errorModel)
        {
            if (errorModel == null)
            {
                return;
            }

            if (errorModel.Categories?.Count > 0 && errorModel.Categories.Contains(ErrorCategory.Alert))
            {
                await PageDialogService.DisplayAlertAsync("", errorModel.DisplayError, "OK");
            }
            else
            {                                 
                errorModel.IsDeveloper = Shared.Forms.SharedApp.User?.Profile?.IsDeveloper ?? false;

                Shared.Forms.SharedApp.EventAggregator.GetEvent<ToastMessageEvent>().Publish(errorModel);
            }
        }
    }
}
