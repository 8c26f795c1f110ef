/*
 * Runs the trip-booking flow for nearby routes. ShowOffers lists one offer per nearby route.
 * Picking an offer loads that route's departures and fills in the departure stops, destinations
 * and dates. BookMiritecTrip then sends the chosen stops, time, passenger count and message to the
 * booking service. The destination, date and seat values are worked out each time they are read,
 * so the setters and UpdatePropertiesManual raise change notifications for them.
 * SelectedMiritecOffer must be set before UpdateAvailableDeparturePlaces runs and before a
 * departure is picked, because those steps read from it.
 */
using selvino.Services;
using Prism.Commands;
using Prism.Mvvm;
using Shared.Forms.Models;
using Shared.Forms;
using SharedForms.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace selvino.ViewModels
{
    public class MiritecViewModel : BindableBase
    {
        private MiritecDepartures selectedMiritecOffer;
        private Map selectedMiritecDestination;
        private Map selectedMiritecDeparture;
        private List<MiritecOffer> miritecOfferListItems;
        private DepartureDateWithCapacity selectedDepartureDate;
        private int sliderNoOfPassengers;
        private List<Map> availableDeparturePlaces;
        private string messageToDriver;
        /// <summary>
        /// Passed as the context of every section this class pushes, and supplies the dialog
        /// service for booking alerts.
        /// </summary>
        private readonly RootPageViewModel rootPageViewModel;

        public MiritecViewModel(RootPageViewModel rootPageViewModel)
        {
            this.rootPageViewModel = rootPageViewModel;
            MiritecOfferSelectedCommand = new DelegateCommand<MiritecOffer>(SelectMiritecOffer);
            BookMiritecTripCommand = new DelegateCommand(BookMiritecTrip);
        }

        public DelegateCommand<MiritecOffer> MiritecOfferSelectedCommand { get; }
        public DelegateCommand BookMiritecTripCommand { get; }

        public MiritecDepartures SelectedMiritecOffer { get { return selectedMiritecOffer; } set { SetProperty(ref selectedMiritecOffer, value); } }

        public int SliderNoOfPassengers
        {
            get { return sliderNoOfPassengers; }
            set { SetProperty(ref sliderNoOfPassengers, value); }
        }
        public List<Map> AvailableDeparturePlaces
        {
            get { return availableDeparturePlaces; }
            set { SetProperty(ref availableDeparturePlaces, value); }
        }

        public List<Map> AvailableDestinationPlaces
        {
            // Lists only end points that lie after the chosen departure. For example, with
            // departure Index 2 and end points at indices 1, 3 and 5, the result is [3, 5]. It is
            // empty when no departure is chosen and null when the offer or its Map is null.
            get { return this.SelectedMiritecDeparture == null ? new List<Map>() : this.SelectedMiritecOffer?.Map?.Where(m => m.Index > this.SelectedMiritecDeparture?.Index && m.IsEndPoint)?.ToList(); }
        }

        public Map SelectedMiritecDestination
        {
            get { return selectedMiritecDestination; }
            set { SetProperty(ref selectedMiritecDestination, value); }
        }

        public Map SelectedMiritecDeparture
        {
            get { return selectedMiritecDeparture; }
            set
            {
                // A new departure changes the valid destinations and dates, so bound views are
                // told to read both again.
                SetProperty(ref selectedMiritecDeparture, value);
                RaisePropertyChanged("AvailableDestinationPlaces");
                RaisePropertyChanged("DepartureDates");
            }
        }
        
        public List<MiritecOffer> MiritecOfferListItems
        {
            get { return miritecOfferListItems; }
            set { SetProperty(ref miritecOfferListItems, value); }
        }

        public DepartureDateWithCapacity SelectedDepartureDate
        {
            get { return selectedDepartureDate; }
            set { 
                SetProperty(ref selectedDepartureDate, value); 
                // Tells bound views to read the seat count again when the date changes.
                RaisePropertyChanged("SelectedDepartureAvailableSeats"); 
            }
        }

        public List<DepartureDateWithCapacity> DepartureDates
        {
            get
            {
                if (SelectedMiritecOffer == null) return null;

                var dates = new List<DepartureDateWithCapacity>();
                // Keeps the details at the chosen departure's Index whose DepartureDate is after
                // their OrderDeadline. A null Details gives an empty list, while a null offer has
                // already returned null.
                foreach (var detail in this.SelectedMiritecOffer?.Details?.Where(x => x.Index == this.SelectedMiritecDeparture?.Index && x.DepartureDate > x.OrderDeadline) ?? Enumerable.Empty<Detail>())
                {
                    // The text shown has the form "05.Mar 14:30 (<localized label> 3)". It is
                    // built from the local departure time, while Date keeps the raw DepartureDate.
                    dates.Add(new DepartureDateWithCapacity { Date = detail.DepartureDate, Display = detail.DepartureDateLocal.ToString($"dd.MMM HH':'mm") + " ("+ LocalizationHelper.GetLocalizedString("Label_RemainingSeats") + " " + detail.AvailableNoOfPassengerSeats.ToString() + ")" });
                }

                // Sorted by Date ascending, so the earliest departure appears first.
                return dates?.OrderBy(x => x.Date)?.ToList();
            }
        }

        /// <summary>
        /// Uses the MaxNoOfPassengerSeats of the first detail at the departure's Index. If there is
        /// no offer or no match, it falls back to the configured maximum passenger count.
        /// </summary>
        public int SelectedDepartureAvailableSeats => this.SelectedMiritecOffer?.Details?.Find(x => x.Index == this.SelectedMiritecDeparture?.Index)?.MaxNoOfPassengerSeats ?? SharedApp.AppConfiguration.MaximumNumberOfPassengers;
        /// <summary>
        /// Gives the first detail at the departure's Index, or null.
        /// </summary>
        public Detail SelectedDepartureDetails => this.SelectedMiritecOffer?.Details?.Find(x => x.Index == this.SelectedMiritecDeparture?.Index);
        /// <summary>
        /// Gives the first detail at the destination's Index, or null.
        /// </summary>
        public Detail SelectedDestinationDetails => this.SelectedMiritecOffer?.Details?.Find(x => x.Index == this.SelectedMiritecDestination?.Index);

        public string SelectedMiritecDepartureStationName { get; internal set; }

        public string SelectedRouteId { get; internal set; }

        public string SelectedRouteName { get; internal set; }

        public string MessageToDriver { get => messageToDriver; set => SetProperty(ref messageToDriver, value); }

        /// <summary>
        /// Needed after SelectedMiritecOffer is replaced, because that setter does not raise
        /// notifications for these derived values.
        /// </summary>
        public void UpdatePropertiesManual()
        {
            RaisePropertyChanged("AvailableDestinationPlaces");
            RaisePropertyChanged("SelectedDepartureAvailableSeats");
            RaisePropertyChanged("DepartureDates");
        }
        
        public void UpdateAvailableDeparturePlaces()
        {
            // Only stops flagged IsDeparture can be boarding points. Null Map gives null.
            AvailableDeparturePlaces = this.SelectedMiritecOffer?.Map?.Where(m => m.IsDeparture)?.ToList();
        }

        /// <summary>
        /// One offer per route near the position, from its nearest departure stop.
        /// </summary>
        public async Task ShowOffers(double latitude, double longitude)
        {
            // The offers section is pushed before the route lookups, so it appears while they are
            // running.
            SharedApp.SectionController.AddSection(new SectionEventArgs { Section = Section.MiritecOffers, Context = rootPageViewModel });

            var offers = new List<MiritecOffer>();
            // A null result from the service is treated as no nearby routes.
            foreach (var route in await MiritecService.GetNearbyRoutes(latitude, longitude) ?? new List<NearbyRoutes>())
            {
                // Picks the departure station with the smallest squared difference in latitude and
                // longitude from the position. First throws if a route has no departure stations.
                var station = route.Stations.Where(s => s.IsDeparture).OrderBy(s => Math.Pow(s.Lat - latitude, 2) + Math.Pow(s.Lng - longitude, 2)).First();
                var departures = await MiritecService.GetMiritecDepartures(route.Id, DateTime.Now);
                // The station is matched to the departures map by place name, not by index.
                var stop = departures?.Map?.Find(m => m.Place == station.Name);
                offers.Add(new MiritecOffer
                {
                    RouteId = route.Id,
                    RouteName = route.Name,
                    StationName = station.Name,
                    NextDeparture = departures?.Details?.Where(d => d.Index == stop?.Index).Select(d => d.DepartureDateLocal).DefaultIfEmpty().Min() ?? default
                });
            }
            // The list is assigned once, after every route has been processed, so the view gets a
            // single update.
            MiritecOfferListItems = offers;
        }

        /// <summary>
        /// Order matters here. The route values are stored, then the departures are loaded, then
        /// the departure stops are built and the offer's station is preselected by name. Only then
        /// are the derived values refreshed and the passenger count (1) and message reset.
        /// </summary>
        private async void SelectMiritecOffer(MiritecOffer offer)
        {
            SelectedRouteId = offer.RouteId.ToString();
            SelectedRouteName = offer.RouteName;
            SelectedMiritecDepartureStationName = offer.StationName;
            // Only SelectedRouteName raises a notification. The other two setters are plain
            // auto-properties.
            RaisePropertyChanged(nameof(SelectedRouteName));
            SelectedMiritecOffer = await MiritecService.GetMiritecDepartures(offer.RouteId, DateTime.Now);
            UpdateAvailableDeparturePlaces();
            SelectedMiritecDeparture = AvailableDeparturePlaces?.Find(m => m.Place == offer.StationName);
            UpdatePropertiesManual();
            SliderNoOfPassengers = 1;
            MessageToDriver = null;

            SharedApp.SectionController.AddSection(new SectionEventArgs { Section = Section.MiritecOfferDetails, Context = rootPageViewModel });
        }

        /// <summary>
        /// A booked trip closes the Miritec sections and goes back to the map.
        /// </summary>
        private async void BookMiritecTrip()
        {
            // Nothing is booked until a departure, destination and date have all been chosen.
            if (SelectedMiritecDeparture == null || SelectedMiritecDestination == null || SelectedDepartureDate == null) return;

            var booking = await MiritecService.BookOrder(new BookMiritecTripModel
            {
                RouteId = Guid.Parse(SelectedRouteId),
                RouteName = SelectedRouteName,
                TimeOfDeparture = SelectedDepartureDate.Date,
                From = new MiritecStation { Index = SelectedMiritecDeparture.Index, Place = SelectedMiritecDeparture.Place },
                To = new MiritecStation { Index = SelectedMiritecDestination.Index, Place = SelectedMiritecDestination.Place },
                NumberOfPassengers = SliderNoOfPassengers,
                Comment = MessageToDriver
            });

            // A null booking means failure. The user sees an alert and stays on the details
            // section.
            if (booking == null)
            {
                await rootPageViewModel.PageDialogService.DisplayAlertAsync(LocalizationHelper.GetLocalizedString("Failed"), LocalizationHelper.GetLocalizedString("Label_BookingServiceFailed"), LocalizationHelper.GetLocalizedString("OK"));
                return;
            }

            // On success, the booking number is shown as the alert message.
            await rootPageViewModel.PageDialogService.DisplayAlertAsync(LocalizationHelper.GetLocalizedString("Label_Booked"), booking.BookingNumber, LocalizationHelper.GetLocalizedString("OK"));
            // Pops the top section before navigating back.
            SharedApp.SectionController.SectionStack.Pop();
            SharedApp.SectionController.NavigateBack(rootPageViewModel);
        }
    }

    /// <summary>
    /// Pairs a raw departure time with the display text used in the date picker.
    /// </summary>
    public class DepartureDateWithCapacity
    {
        public DateTime Date { get; set; }
        public string Display { get; set; }
        /// <summary>
        /// ToLocalTime treats a Date of unspecified kind as UTC.
        /// </summary>
        public DateTime LocalDate { get => Date.ToLocalTime(); }
    }
}
