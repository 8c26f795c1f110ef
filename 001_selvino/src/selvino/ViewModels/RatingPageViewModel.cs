/*
 * Lets the user rate an order and returns to the previous page with the result. OnNavigatedTo
 * loads the order by its "OrderId" Guid and enables rating on it, and the page then edits Rating
 * and RatingText on that OrderViewModel. RateTrip sends both values to the pricing service; on
 * success it goes back with "RatingModal", "Rating" and "RatingText" parameters.
 */
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using Shared.Forms;
using Shared.Forms.Models;
using SharedForms;
using SharedForms.ViewModels;
using System;

namespace selvino.ViewModels
{
	public class RatingPageViewModel : ViewModelBase
	{
		public RatingPageViewModel(INavigationService navigationService, IPageDialogService pageDialogService) : base(navigationService, pageDialogService)
		{
			// A blank OrderViewModel gives bindings an object until the real order is loaded.
			OrderViewModel = new OrderViewModel();

			RateTripCommand = new DelegateCommand(RateTrip)
				.ObservesCanExecute(() => CanExecuteCommand);

			ClosePageCommand = new DelegateCommand(ClosePage)
				.ObservesCanExecute(() => CanExecuteCommand);
		}

		/// <summary>
		/// Declining to rate is itself sent as a rating. When the user answers Yes, a rating of 0
		/// with empty text goes through RateTrip, which also closes the page on success. Cancel
		/// leaves the user on the page.
		/// </summary>
		public async void ClosePage()
		{
			var shouldRate = await PageDialogService.DisplayAlertAsync(SharedForms.Resources.LocalizationHelper.GetLocalizedString("NoRating_Header"), SharedForms.Resources.LocalizationHelper.GetLocalizedString("NoRating_Message"), SharedForms.Resources.LocalizationHelper.GetLocalizedString("Yes"), SharedForms.Resources.LocalizationHelper.GetLocalizedString("Cancel"));

			if(shouldRate)
			{
				CanExecuteCommand = false;
				OrderViewModel.Rating = 0;
				OrderViewModel.RatingText = "";
				RateTrip();
			}
		}

		private OrderViewModel orderViewModel;
		public OrderViewModel OrderViewModel
		{
			get { return orderViewModel; }
			set { SetProperty(ref orderViewModel, value); }
		}

		public DelegateCommand RateTripCommand { get; set; }
		public DelegateCommand ClosePageCommand { get; set; }

		public override async void OnNavigatedTo(INavigationParameters parameters)
		{
			base.OnNavigatedTo(parameters);

			// Without an "OrderId" parameter, the blank view model from the constructor stays in
			// place.
			if (parameters.TryGetValue<Guid>("OrderId", out Guid guid))
			{
				OrderViewModel = await SharedApp.OrderService.GetOrderDetails(guid.ToString());
                OrderViewModel.IsRatingEnabled = true;
                OrderViewModel.NotifyPropertyChangedManual();
			}
		}

		private async void RateTrip()
		{
			CanExecuteCommand = false;
			IsLoading = true;

			// If the service reports failure, the page stays open and the commands are enabled
			// again so the user can retry.
			if (await SharedApp.PricingService.RateTrip(OrderViewModel.Id, OrderViewModel.Rating, OrderViewModel.RatingText))
			{
				OrderViewModel.IsRatingEnabled = false;

				await NavigationService.GoBackAsync(new NavigationParameters()
				{
					{ "RatingModal",  "" },
					{ "Rating", OrderViewModel.Rating },
					{ "RatingText", OrderViewModel.RatingText },
				}, true, true);
			}

			CanExecuteCommand = true;
			IsLoading = false;
		}
	}
}
