/*
 * Shows one payment card received through navigation and lets the user rename it or delete it
 * through the accounts service. OnNavigatedTo reads the "card" parameter into PaymentCard, which
 * the page binds to, and both commands then act on that card's Id. Both handlers clear
 * CanExecuteCommand on entry and set it again at the end, so both buttons stay disabled while a
 * service call or dialog is pending. On success the page goes back; on failure an error alert is
 * shown and the user stays on the page.
 */
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using Shared.Forms;
using Shared.Forms.Models;
using SharedForms;
using SharedForms.Resources;
using System;
namespace selvino.ViewModels
{
    public class PaymentCardDetailsPageViewModel : ViewModelBase
    {
        public PaymentCardDetailsPageViewModel(INavigationService navigationService, IPageDialogService pageDialogService)
            : base(navigationService, pageDialogService)
        {
            // Both commands observe the one CanExecuteCommand flag, so clearing it in either
            // handler disables both buttons at once.
            DeletePaymentOptionCommand = new DelegateCommand(DeletePaymentOption)
                .ObservesCanExecute(() => CanExecuteCommand);

            SavePaymentOptionCommand = new DelegateCommand(SavePaymentOption)
                .ObservesCanExecute(() => CanExecuteCommand);
        }

        /// <summary>
        /// Sends the card's current DisplayName, as bound from the page, to the accounts service
        /// under the card's Id. With no card, nothing is sent and the flag is simply restored.
        /// </summary>
        private async void SavePaymentOption()
        {
            CanExecuteCommand = false;

            if (PaymentCard != null)
            {
                var paymentOptionSavedSuccessfully = await SharedApp.AccountsService.SavePaymentOptionName(PaymentCard.Id, PaymentCard.DisplayName);

                if (paymentOptionSavedSuccessfully)
                {
                    await NavigationService.GoBackAsync();
                }
                else
                {
                    await PageDialogService.DisplayAlertAsync(LocalizationHelper.GetLocalizedString("Label_Error"), LocalizationHelper.GetLocalizedString("Error_SavingCardName"), LocalizationHelper.GetLocalizedString("OK"));
                }
            }

            CanExecuteCommand = true;
        }

        public DelegateCommand DeletePaymentOptionCommand { get; }
        public DelegateCommand SavePaymentOptionCommand { get; }

        private PaymentCards paymentCard;
        public PaymentCards PaymentCard
        {
            get { return paymentCard; }
            set { SetProperty(ref paymentCard, value); }
        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);

            PaymentCards value;
            // If the key is absent, value is left at its default of null, so PaymentCard becomes
            // null and both commands do nothing except toggle the flag.
            parameters.TryGetValue("card", out value);
            PaymentCard = value;
        }

        private async void DeletePaymentOption()
        {
            CanExecuteCommand = false;

            // Confirmation compares the action sheet's returned button title with the localized
            // "Delete" text, so Cancel or any other result skips the delete. The && short-circuit
            // means the sheet is never shown when PaymentCard is null.
            var isDeleteCardConfirmed = PaymentCard != null && await PageDialogService.DisplayActionSheetAsync(LocalizationHelper.GetLocalizedString("Header_DeletePaymentOption"), LocalizationHelper.GetLocalizedString("Cancel"), LocalizationHelper.GetLocalizedString("Delete")) == LocalizationHelper.GetLocalizedString("Delete");
            if (isDeleteCardConfirmed)
            {
                var cardDeletedSuccessfully = await SharedApp.AccountsService.DeletePaymentOption(PaymentCard.Id);

                if (cardDeletedSuccessfully)
                {
                    await NavigationService.GoBackAsync();
                }
                else
                {
                    await PageDialogService.DisplayAlertAsync(LocalizationHelper.GetLocalizedString("Label_Error"), LocalizationHelper.GetLocalizedString("Error_DeletingCard"), LocalizationHelper.GetLocalizedString("OK"));
                }
            }

            CanExecuteCommand = true;
        }
    }
}
