/*
 * Drives the departure search page, where the user picks a departure place from the whitelisted
 * companies, a date, and seat and wheelchair counts. GetDeparture then queries PelvenixService and
 * opens AvailableDeparturesPage with the filtered results. On each arrival, OnNavigatedTo
 * refreshes the app configuration, and the published update reaches UpdateAppConfiguration here.
 * It then checks the user profile and loads the place list. All commands share CanExecuteCommand
 * from the base class, which long operations clear so repeat taps are blocked. A chosen departure
 * goes to PelvenixOfferPage through navigation parameters and the static SelectedDeparture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using selvino.Services;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using Shared.Forms;
using SharedForms.Events;
using SharedForms.Models;


namespace selvino.ViewModels
{
    public class PelvenixOrderPageViewModel : ViewModelBase
    {
        private AppStatus currentAppStatus;
        private List<AppWhitelistedCompanies> departurePlace;
        private AppWhitelistedCompanies selectedDeparturePlace;
        /// <summary>
        /// Static, so the last chosen departure is shared by every instance of this view model and
        /// can be read without one.
        /// </summary>
        public static PelvenixDepartures SelectedDeparture;
        private List<PelvenixDepartures> availableDepartures;
        /// <summary>
        /// Upper bound used until a configuration update replaces it with
        /// MaximumNumberOfPassengers.
        /// </summary>
        private int maxPassengers = 32;
        /// <summary>
        /// Set at construction time, so the default search date is the day the view model was
        /// created.
        /// </summary>
        private DateTime selectedDate = DateTime.Now;
        private int numberOfPassengerSeats = 1;
        private int numberOfWheelchairs;
        private bool isWheelchairToggled;
        private bool isSearchMenuVisible;
        private bool isDeparturesVisible;

        public PelvenixOrderPageViewModel(INavigationService navigationService, IPageDialogService pageDialogService) : base(
            navigationService, pageDialogService)
        {
            // Subscribed before any configuration is fetched, so the publish triggered in
            // OnNavigatedTo reaches this instance.
            SharedApp.EventAggregator.GetEvent<AppConfigurationUpdate>().Subscribe(UpdateAppConfiguration);

            DepartureOfferSelectedCommand = new DelegateCommand<object>(DepartureOfferSelected).ObservesCanExecute(() => CanExecuteCommand);
            MenuCommand = new DelegateCommand(ToggleMenu).ObservesCanExecute(() => CanExecuteCommand);
            GetDepartureCommand = new DelegateCommand(GetDeparture).ObservesCanExecute(() => CanExecuteCommand);
            availableDepartures = new List<PelvenixDepartures>();
            isSearchMenuVisible = true;
        }


        /// <summary>
        /// Handles each AppConfigurationUpdate. An OutOfService status opens AppStatusPage modally
        /// without awaiting it, so the handler returns at once.
        /// </summary>
        private void UpdateAppConfiguration(AppConfiguration appConfiguration)
        {
            if (MaxPassengers != appConfiguration.MaximumNumberOfPassengers)
            {
                MaxPassengers = appConfiguration.MaximumNumberOfPassengers;
            }

            if (currentAppStatus != appConfiguration.Status)
            {
                currentAppStatus = appConfiguration.Status;
            }

            if (appConfiguration.Status == AppStatus.OutOfService)
            {
                _ = NavigationService.NavigateAsync("PrismNavigationPage/AppStatusPage", useModalNavigation: true);
            }
        }

        public int MaxPassengers
        {
            get => maxPassengers;
            set => SetProperty(ref maxPassengers, value);
        }

        public DelegateCommand<object> DepartureOfferSelectedCommand { get; }

        /// <summary>
        /// The command parameter must be a PelvenixDepartures; any other object makes the cast throw
        /// inside an async void method.
        /// </summary>
        private async void DepartureOfferSelected(object obj)
        {
            // Stored in the static field before navigating, then passed on with the place and the
            // seat and wheelchair counts. NumberOfWheelchairs sends 0 when the toggle is off.
            SelectedDeparture = (PelvenixDepartures) obj;


            await NavigationService.NavigateAsync("PelvenixOfferPage",
                ("SelectedDeparture", SelectedDeparture),
                ("SelectedDeparturePlace", SelectedDeparturePlace),
                ("NumberOfPassengerSeats", NumberOfPassengerSeats),
                ("NumberOfWheelchairs", NumberOfWheelchairs));
        }

        /// <summary>
        /// Errors with the Alert category are shown as a dialog. All others take the developer flag
        /// from the signed-in profile, which is false when there is no user or profile, and are
        /// published as a toast through ToastMessageEvent. Both calls in GetDeparture pass Alert.
        /// </summary>
        private async void ShowMessage(ErrorModel errorModel)
        {
            if (errorModel == null)
            {
                return;
            }

            if (errorModel.Categories?.Count > 0 && errorModel.Categories.Contains(ErrorCategory.Alert))
            {
                await PageDialogService.DisplayAlertAsync("Ingen avganger", errorModel.DisplayError, "OK");
                return;
            }

            errorModel.IsDeveloper = Shared.Forms.SharedApp.User?.Profile?.IsDeveloper ?? false;

            SharedApp.EventAggregator
                .GetEvent<ToastMessageEvent>()
                .Publish(errorModel);
        }
        public DelegateCommand MenuCommand { get; }
        public DelegateCommand GetDepartureCommand { get; }
        public List<AppWhitelistedCompanies> DeparturePlace
        {
            get => departurePlace;
            set => SetProperty(ref departurePlace, value);
        }

        public AppWhitelistedCompanies SelectedDeparturePlace
        {
            get => selectedDeparturePlace;
            set => SetProperty(ref selectedDeparturePlace, value);
        }

        public DateTime SelectedDate
        {
            get => selectedDate;
            set => SetProperty(ref selectedDate, value);
        }

        public List<PelvenixDepartures> AvailableDepartures
        {
            get => availableDepartures;
            set => SetProperty(ref availableDepartures, value);
        }

        public int NumberOfPassengerSeats
        {
            get => numberOfPassengerSeats;
            set => SetProperty(ref numberOfPassengerSeats, value);
        }

        /// <summary>
        /// Reads as 0 whenever IsWheelChairToggled is false, whatever value is stored. For example:
        /// store 2 and turn the toggle off, and it reads 0; turn it back on, and it reads 2 again.
        /// </summary>
        public int NumberOfWheelchairs
        {
            get
            {
                if (!IsWheelChairToggled)
                    return 0;

                return numberOfWheelchairs;
            }
            set => SetProperty(ref numberOfWheelchairs, value);
        }

        public bool IsWheelChairToggled
        {
            get => isWheelchairToggled;
            set
            {
                SetProperty(ref isWheelchairToggled, value);
            }
        }
        /// <summary>
        /// Searches for the selected place and date, and does nothing when no place is selected.
        /// While the service call runs, commands are disabled and IsLoading is set. Both are
        /// restored after whichever result branch runs.
        /// </summary>
        private async void GetDeparture()
        {
            if (SelectedDeparturePlace == null)
                return;

            CanExecuteCommand = false;

            IsLoading = true;

            var searchResults = await PelvenixService.GetDepartures(SelectedDeparturePlace.Id, SelectedDate);
            // Keeps departures more than one hour after now whose day of month equals
            // SelectedDate's, earliest first. For example, at 14:30 with today selected, a 15:15
            // departure is dropped and a 15:45 one is kept.
            AvailableDepartures = searchResults
                .Select(d => d)
                .Where(d => d.DepartureDate > DateTime.Now.AddHours(1) && d.DepartureDate.Day == SelectedDate.Day)
                .OrderBy(d => d.DepartureDate)
                .ToList();

            // When there are results, the page navigates on with the list and the search inputs.
            // When there are none, a seat count of zero gets its own message; otherwise the
            // no-departures message is shown.
            if (AvailableDepartures.Count > 0)
            {
                var navParam = new NavigationParameters
                {
                    { "SelectedDate", SelectedDate },
                    { "AvailableDeparturesList", AvailableDepartures },
                    { "SelectedDeparturePlace", SelectedDeparturePlace },
                    { "NumberOfPassengerSeats", NumberOfPassengerSeats },
                    { "NumberOfWheelchairs", NumberOfWheelchairs }
                };

                await NavigationService.NavigateAsync("AvailableDeparturesPage", navParam);

                // Raises change notifications for both visibility flags once the navigation call
                // completes, without changing their values.
                NotifyPropertyChangedManual();
            }

            else if (NumberOfPassengerSeats == 0)
            {
                 ShowMessage(new ErrorModel
                    {
                        DisplayError = SharedForms.Resources.LocalizationHelper.GetLocalizedString("Error_PassengersEqualsZero"),
                        AutoHideMessage = false,
                        Categories = new List<ErrorCategory> { ErrorCategory.Alert }
                    });
            }
            else
            {
                ShowMessage(new ErrorModel
                    {
                        DisplayError = SharedForms.Resources.LocalizationHelper.GetLocalizedString("Error_NoAvailableDepartures"),
                        AutoHideMessage = false,
                        Categories = new List<ErrorCategory> { ErrorCategory.Alert }
                    });
            }

            IsLoading = false;

            CanExecuteCommand = true;
        }
        private void ToggleMenu()
        {
            CanExecuteCommand = false;

            SharedApp.EventAggregator
            .GetEvent<ToggleMenuIsPresentedEvent>()
            .Publish(true);

            CanExecuteCommand = true;
        }
        /// <summary>
        /// Each arrival hides the departures list, refreshes the configuration (which may open
        /// AppStatusPage through UpdateAppConfiguration), and loads the user profile. With no user,
        /// it navigates to MainPage inside a PrismNavigationPage, modally and without animation,
        /// and stops.
        /// </summary>
        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);

            if (IsDeparturesVisible)
            {
                IsDeparturesVisible = false;
            }

            IsLoading = true;

            await ConfigurationService.GetAppConfigurationSettingsAsync();
            var user = await SharedApp.AccountsService.GetSelvinoUserProfile();
            // A SelectedReceipt parameter is read here but acted on only after the place list has
            // loaded.
            parameters.TryGetValue("SelectedReceipt", out PelvenixReceipt receipt);

            if (user == null)
            {
                await NavigationService.NavigateAsync("PrismNavigationPage/MainPage", null, true, false);
                return;
            }

            var whitelistedCompanies = await PelvenixService.GetAppWhitelistedCompanies();
            // On a null company list the method returns early, with nothing to choose from.
            if (whitelistedCompanies == null)
            {
                IsLoading = false;
                return;
            }

            // The list is copied and its first entry preselected, so GetDeparture can run without
            // a manual choice. An empty list leaves SelectedDeparturePlace null, and GetDeparture
            // then returns at once.
            DeparturePlace = whitelistedCompanies.ToList();
            SelectedDeparturePlace = DeparturePlace.FirstOrDefault();

            //receipt
            if (receipt != null)
            {
                await NavigationService.NavigateAsync("SingleReceiptPage", ("SelectedReceipt", receipt));
            }

            IsLoading = false;
        }

        public bool IsSearchMenuVisible
        {
            get => isSearchMenuVisible;
            set => SetProperty(ref isSearchMenuVisible, value);
        }
        public bool IsDeparturesVisible
        {
            get => isDeparturesVisible;
            set => SetProperty(ref isDeparturesVisible, value); 
        }
        /// <summary>
        /// Raises change events for both flags without altering them, so bindings re-read their
        /// current values.
        /// </summary>
        public void NotifyPropertyChangedManual()
        {
            RaisePropertyChanged(nameof(IsDeparturesVisible));
            RaisePropertyChanged(nameof(IsSearchMenuVisible));

        }
    }
}
