/*
 * Lists the user's saved payment cards and routes to the detail, add-card and close actions. Each
 * visit to the page fetches the card list again from the accounts service and copies it into
 * SharedApp.User.PaymentCardList. It then raises ShowNoCards, which is computed from the list and
 * has no change notification of its own. A tapped card is passed to the detail page under the
 * "card" key, the same key that page reads. All three commands share CanExecuteCommand, which
 * blocks repeated taps while navigation is in progress.
 */
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using Shared.Forms;
using Shared.Forms.Models;
using SharedForms;
using SharedForms.Models;
using SharedForms.Resources;
using SharedForms.ViewModels;
using System;
using System.Collections.Generic;

namespace selvino.ViewModels
{
	public class PaymentCardsPageViewModel: ViewModelBase
	{
		public PaymentCardsPageViewModel (INavigationService navigationService, IPageDialogService pageDialogService) :  base (navigationService, pageDialogService)
		{
			ClosePageCommand = new DelegateCommand(ClosePage)
				.ObservesCanExecute(() => CanExecuteCommand);

			AddNewCardCommand = new DelegateCommand(AddNewCard)
				.ObservesCanExecute(() => CanExecuteCommand);

			CardTappedCommand = new DelegateCommand<PaymentCards>(CardTapped)
				.ObservesCanExecute(() => CanExecuteCommand);
		}

		private async void CardTapped(PaymentCards cardInfo)
		{
			CanExecuteCommand = false;

			var navParam = new NavigationParameters ();
			navParam.Add ("card", cardInfo);

			await NavigationService.NavigateAsync("PaymentCardDetailsPage", navParam);

			CanExecuteCommand = true;
		}
            

		public DelegateCommand AddNewCardCommand { get; }
		public DelegateCommand ClosePageCommand { get; }
		public DelegateCommand<PaymentCards> CardTappedCommand { get; }
        


		/// <summary>
		/// True only for a loaded, empty list. A null list gives null == 0, which is false, so the
		/// empty-state view stays hidden.
		/// </summary>
		public bool ShowNoCards{
			get{
				return PaymentCards?.Count == 0;
			}
		}

		private List<PaymentCards> paymentCards;
		public List<PaymentCards> PaymentCards
		{
			get { return paymentCards; }
			set { SetProperty (ref paymentCards, value); }
		}

		public override async void OnNavigatedTo(INavigationParameters parameters)
		{
			IsLoading = true;
			base.OnNavigatedTo (parameters);

			PaymentCards = await SharedApp.AccountsService.GetUserPaymentCards ();
			if (PaymentCards != null) {
				// A separate list is built, so the shared user object does not hold the same list
				// instance that this page binds to.
				SharedApp.User.PaymentCardList = new List<PaymentCards>(PaymentCards);
			}

			RaisePropertyChanged ("ShowNoCards");

			IsLoading = false;
		}

		private async void AddNewCard()
		{
			CanExecuteCommand = false;
			IsLoading = true;

			await NavigationService.NavigateAsync ("DibsPaymentWindowPage");

			CanExecuteCommand = true;
		}

		private async void ClosePage()
		{
			CanExecuteCommand = false;

			// The key carries a null value, so a receiving page can only test whether the key is
			// present.
			await NavigationService.GoBackAsync(new NavigationParameters {
				{ "NewPaymentCardWasAdded", null }
			}, true, true);

			CanExecuteCommand = true;
		}

	}
}
