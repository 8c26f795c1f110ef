/*
 * Holds the departures and booking choices handed in through navigation parameters. When the user
 * taps one departure, it forwards that departure to the offer page together with the departure
 * place and the passenger and wheelchair counts. Both commands observe CanExecuteCommand, and each
 * handler clears that flag before awaiting navigation and sets it back afterwards, so the bound
 * controls are disabled while a page transition runs. AvailableDepartures and SelectedDate are
 * only read in from navigation and are not passed on to the next page.
 */
using System;
using System.Collections.Generic;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using selvino.Services;
using Shared.Forms;
using SharedForms.Events;
using SharedForms.Resources;
using SharedForms.Models;
using Shared.Forms.Models;
using Prism.AppModel;

namespace selvino.ViewModels
{
    public class AvailableDeparturesPageViewModel : ViewModelBase
    {
        PelvenixDepartures selectedDeparture;
        private List<PelvenixDepartures> availableDepartures;
        private AppWhitelistedCompanies selectedDeparturePlace;
        private int numberOfPassengerSeats;
        private int numberOfWheelchairs;
        private DateTime selectedDate;

        public PelvenixDepartures SelectedDeparture { get => selectedDeparture; set => this.SetProperty(ref selectedDeparture, value); }
        /// <summary>
        /// Filled from the "AvailableDeparturesList" parameter, so the previous page must use that
        /// key rather than the property name.
        /// </summary>
        [AutoInitialize("AvailableDeparturesList")]
        public List<PelvenixDepartures> AvailableDepartures { get => availableDepartures; set => this.SetProperty(ref availableDepartures, value); }
        [AutoInitialize("SelectedDeparturePlace")]
        public AppWhitelistedCompanies SelectedDeparturePlace { get => selectedDeparturePlace; set => this.SetProperty(ref selectedDeparturePlace, value); }
        [AutoInitialize("NumberOfPassengerSeats")]
        public int NumberOfPassengerSeats { get => numberOfPassengerSeats; set => this.SetProperty(ref numberOfPassengerSeats, value); }
        [AutoInitialize("NumberOfWheelchairs")]
        public int NumberOfWheelchairs { get => numberOfWheelchairs; set => this.SetProperty(ref numberOfWheelchairs, value); }
        [AutoInitialize("SelectedDate")]
        public DateTime SelectedDate { get => selectedDate; set => this.SetProperty(ref selectedDate, value); }

        //COMMANDS
        public DelegateCommand GoBackCommand { get; }
        public DelegateCommand<object> DepartureOfferSelectedCommand { get; }

        public AvailableDeparturesPageViewModel(INavigationService navigationService, IPageDialogService pageDialogService) : base(navigationService, pageDialogService)
        {
            // ObservesCanExecute re-evaluates both commands whenever CanExecuteCommand changes,
            // which is what lets the flag toggling in the handlers disable the buttons.
            DepartureOfferSelectedCommand = new DelegateCommand<object>(DepartureOfferSelected).ObservesCanExecute(() => CanExecuteCommand);
            GoBackCommand = new DelegateCommand(GoBack).ObservesCanExecute(() => CanExecuteCommand);
        }

        private async void GoBack()
        {
            // Cleared first so a second tap cannot start another back navigation while this one is
            // awaited.
            CanExecuteCommand = false;
            await NavigationService.GoBackAsync();
            CanExecuteCommand = true;
        }

        /// <summary>
        /// obj is expected to be the tapped PelvenixDepartures; any other type throws on the cast.
        /// </summary>
        private async void DepartureOfferSelected(object obj)
        {
            CanExecuteCommand = false;
            SelectedDeparture = (PelvenixDepartures)obj;
            // Parameter keys must match the AutoInitialize names on PelvenixOfferPageViewModel, or
            // its properties stay at their defaults.
            await NavigationService.NavigateAsync("PelvenixOfferPage", ("SelectedDeparture", SelectedDeparture), ("SelectedDeparturePlace", SelectedDeparturePlace), ("NumberOfPassengerSeats", NumberOfPassengerSeats), ("NumberOfWheelchairs", NumberOfWheelchairs));
            // Restored only after navigation to the offer page has completed.
            CanExecuteCommand = true;
        }
    }
}
