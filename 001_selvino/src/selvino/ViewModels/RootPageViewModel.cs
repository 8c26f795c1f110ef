/*
 * Drives the rider's booking flow from one view model. The constructor wires event-aggregator
 * subscriptions and commands, and OnNavigatedTo routes what other pages send back. Each step adds
 * the next section to SharedApp.SectionController with this object as its context. Address choices
 * all end in GoToNextStep, which moves on only once the origin and the destination (or
 * SkipDestination) are set. ShowOffers builds priceRequest, which PlaceOrder then reuses, and a
 * placed order opens the waiting room, where check-in updates keep SelectedWaitingRoomOrder
 * current. Most commands share CanExecuteCommand, which long-running handlers clear and restore so
 * repeated taps are ignored meanwhile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Naxam.Mapbox;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using selvino.Helpers;
using selvino.Services;
using selvino.Views;
using Shared.Forms;
using Shared.Forms.Models;
using SharedForms.Events;
using SharedForms.Models.Enums;
using SharedForms.Resources;
using SharedForms.Services;
using SharedForms.ViewModels;
using Xamarin.Forms;

namespace selvino.ViewModels
{
    /// <summary>
    /// The rider's booking screen: addresses, pickup time and passengers, offers, the order and its
    /// waiting room. The steps are sections driven through SharedApp.SectionController.
    /// </summary>
    public class RootPageViewModel : ViewModelBase
    {
        private OrderViewModel orderViewModelParameters = new OrderViewModel();
        private OrderViewModel selectedOrderViewModel;
        private OrderViewModel selectedWaitingRoomOrder = new OrderViewModel();
        private string campaignCode;
        private string messageToCar;
        private string orderNote;
        private bool isNavigateBackVisible;
        private bool skipDestination;
        /// <summary>
        /// Starts at 1, and ResetTravelParameters sets it back to 1; it is copied to the trip only
        /// when ConfirmNoOfPassengers runs.
        /// </summary>
        private int sliderNoOfPassengers = 1;
        /// <summary>
        /// Copied from AppConfiguration.MaximumNumberOfPassengers on every configuration update.
        /// </summary>
        private int maximumNumberOfPassengers;
        private string pickFromErrorLabel;
        private bool pickFromErrorLabelIsVisible;
        private string selectedSegmentedOfferCategoryDescription;
        private bool canPreOrder;
        private bool isOfferRatingVisible;
        /// <summary>
        /// Starting values only; GoToNextStep sets all three again from the current time and the
        /// configured pre-order limit each time the picker opens.
        /// </summary>
        private DateTime selectedDateTime = DateTime.Now;
        private DateTime minimumDate = DateTime.Now;
        private DateTime maximumDate = DateTime.MaxValue;
        private bool isBusinessOptionVisible;
        private bool isBusinessModeSelected;
        private List<AddressViewModel> nearbyAddresses = new List<AddressViewModel>();
        private List<AddressViewModel> nearbyMeetingPoints = new List<AddressViewModel>();
        private List<AddressViewModel> shortcutAddresses = new List<AddressViewModel>();
        private bool isCancellingOrder;
        private bool isSendingReceipt;
        private List<OfferCategory> productCategories;
        private List<SegmentedOfferListItem> segmentedOfferListItems;
        private List<PaymentCards> paymentCards;

        /// <summary>
        /// Which address a pick from the map fills.
        /// </summary>
        private AddressMode pickFromMapMode;
        /// <summary>
        /// The request the offers were priced with; the order is placed with it too.
        /// </summary>
        private PriceRequest priceRequest;
        /// <summary>
        /// Every offer from the last price request; SegmentedOfferListItems holds the subset shown
        /// for the chosen category.
        /// </summary>
        private List<SegmentedOfferListItem> allOfferListItems;
        /// <summary>
        /// Kept in a field so ShowOffers can hand the same instance to every category; unlike the
        /// other commands it ignores CanExecuteCommand, so categories stay selectable while the
        /// rest are disabled.
        /// </summary>
        private readonly DelegateCommand<OfferCategory> categorySelectedCommand;
        /// <summary>
        /// ShowOfferDetails sets this to NotSelected before an offer can be ordered, and PlaceOrder
        /// refuses that value.
        /// </summary>
        private PaymentMethod selectedPaymentMethod;
        /// <summary>
        /// Non-null only when a card was chosen, and then selectedPaymentMethod is InApp.
        /// </summary>
        private int? selectedPaymentCardId;
        /// <summary>
        /// The status the last configuration update brought.
        /// </summary>
        private AppStatus appStatus;

        /// <summary>
        /// MapViewModel and MiritecViewModel receive this instance and are created first, so they
        /// exist before any subscription can fire.
        /// </summary>
        public RootPageViewModel(INavigationService navigationService, IPageDialogService pageDialogService)
            : base(navigationService, pageDialogService)
        {
            MapViewModel = new MapViewModel(this);
            MiritecViewModel = new MiritecViewModel(this);

            // Two handlers on the same event: one copies settings, the other tracks the app
            // status. Only UpdateAppConfiguration is replayed below, so ShowAppStatus reacts only
            // to configurations published after this point.
            SharedApp.EventAggregator.GetEvent<AppConfigurationUpdate>().Subscribe(UpdateAppConfiguration);
            SharedApp.EventAggregator.GetEvent<AppConfigurationUpdate>().Subscribe(ShowAppStatus);
            // The configuration may have been published before this page was created.
            if (SharedApp.AppConfiguration != null)
            {
                UpdateAppConfiguration(SharedApp.AppConfiguration);
            }
            // Only this event fills the avatar and the home/work shortcuts; the constructor does
            // not call UpdateUserInfo itself.
            SharedApp.EventAggregator.GetEvent<UpdateUserEvent>().Subscribe(UpdateUserInfo);
            // RootPage handles these updates for the card of an order on its way; here they keep
            // the waiting room's order current.
            SharedApp.EventAggregator.GetEvent<CheckInOrderUpdateReceivedEvent>().Subscribe(UpdateWaitingRoomOrder);

            // ObservesCanExecute re-checks a command whenever CanExecuteCommand raises a change,
            // so clearing that one flag disables every command that observes it at once.
            MenuCommand = new DelegateCommand(ToggleMenu).ObservesCanExecute(() => CanExecuteCommand);
            SelectAppModeCommand = new DelegateCommand<string>(SelectAppMode).ObservesCanExecute(() => CanExecuteCommand);
            SearchAddressCommand = new DelegateCommand<string>(SearchAddress).ObservesCanExecute(() => CanExecuteCommand);
            ChooseAddressFromShortcutCommand = new DelegateCommand<AddressViewModel>(ChooseAddressFromShortcut).ObservesCanExecute(() => CanExecuteCommand);
            SelectAddressFromMapCommand = new DelegateCommand<AddressViewModel>(SelectAddressFromMap).ObservesCanExecute(() => CanExecuteCommand);
            ConfirmMeetingPointCommand = new DelegateCommand(ConfirmMeetingPoint).ObservesCanExecute(() => CanExecuteCommand);
            ConfirmDateTimeCommand = new DelegateCommand(ConfirmDateTime).ObservesCanExecute(() => CanExecuteCommand);
            ConfirmNoOfPassengersCommand = new DelegateCommand(ConfirmNoOfPassengers).ObservesCanExecute(() => CanExecuteCommand);
            NavigateBackCommand = new DelegateCommand(NavigateBack).ObservesCanExecute(() => CanExecuteCommand);
            categorySelectedCommand = new DelegateCommand<OfferCategory>(SelectCategory);
            OfferDetailsCommand = new DelegateCommand<SegmentedOfferListItem>(ShowOfferDetails).ObservesCanExecute(() => CanExecuteCommand);
            SelectPaymentMethodCommand = new DelegateCommand<object>(SelectPaymentMethod).ObservesCanExecute(() => CanExecuteCommand);
            AddPaymentCardCommand = new DelegateCommand(AddPaymentCard).ObservesCanExecute(() => CanExecuteCommand);
            PlaceOrderCommand = new DelegateCommand(PlaceOrder).ObservesCanExecute(() => CanExecuteCommand);
            CancelTripCommand = new DelegateCommand(CancelTrip).ObservesCanExecute(() => CanExecuteCommand);
            SendReceiptCommand = new DelegateCommand(SendReceipt).ObservesCanExecute(() => CanExecuteCommand);
        }

        #region Properties

        public MapViewModel MapViewModel { get; }

        public MiritecViewModel MiritecViewModel { get; }

        /// <summary>
        /// The trip being booked: addresses, pickup time and passengers.
        /// </summary>
        public OrderViewModel OrderViewModelParameters
        {
            get => orderViewModelParameters;
            set => SetProperty(ref orderViewModelParameters, value);
        }

        /// <summary>
        /// The offer whose details are open, as an order to place.
        /// </summary>
        public OrderViewModel SelectedOrderViewModel
        {
            get => selectedOrderViewModel;
            set => SetProperty(ref selectedOrderViewModel, value);
        }

        /// <summary>
        /// The order shown in the waiting room; never null, its Id is null when there is none.
        /// </summary>
        public OrderViewModel SelectedWaitingRoomOrder
        {
            get => selectedWaitingRoomOrder;
            set => SetProperty(ref selectedWaitingRoomOrder, value);
        }

        public string CampaignCode
        {
            get => campaignCode;
            set => SetProperty(ref campaignCode, value);
        }

        public string MessageToCar
        {
            get => messageToCar;
            set => SetProperty(ref messageToCar, value);
        }

        public string OrderNote
        {
            get => orderNote;
            set => SetProperty(ref orderNote, value);
        }

        public bool IsNavigateBackVisible
        {
            get => isNavigateBackVisible;
            set => SetProperty(ref isNavigateBackVisible, value);
        }

        /// <summary>
        /// Set when the rider travels without a destination.
        /// </summary>
        public bool SkipDestination
        {
            get => skipDestination;
            set => SetProperty(ref skipDestination, value);
        }

        /// <summary>
        /// Raises no change notification; ConfirmDateTime sets it to true.
        /// </summary>
        public bool PickupTimeConfirmed { get; set; }

        public int SliderNoOfPassengers
        {
            get => sliderNoOfPassengers;
            set => SetProperty(ref sliderNoOfPassengers, value);
        }

        public int MaximumNumberOfPassengers
        {
            get => maximumNumberOfPassengers;
            set => SetProperty(ref maximumNumberOfPassengers, value);
        }

        public string PickFromErrorLabel
        {
            get => pickFromErrorLabel;
            set => SetProperty(ref pickFromErrorLabel, value);
        }

        public bool PickFromErrorLabelIsVisible
        {
            get => pickFromErrorLabelIsVisible;
            set => SetProperty(ref pickFromErrorLabelIsVisible, value);
        }

        public string SelectedSegmentedOfferCategoryDescription
        {
            get => selectedSegmentedOfferCategoryDescription;
            set
            {
                // The visibility flag is computed, so its change is raised by hand; this happens
                // even when the description did not change.
                SetProperty(ref selectedSegmentedOfferCategoryDescription, value);
                RaisePropertyChanged(nameof(IsCategoryDescriptionLabelVisible));
            }
        }

        /// <summary>
        /// A null or an empty description both hide the label.
        /// </summary>
        public bool IsCategoryDescriptionLabelVisible => !string.IsNullOrEmpty(SelectedSegmentedOfferCategoryDescription);

        public bool CanPreOrder
        {
            get => canPreOrder;
            set => SetProperty(ref canPreOrder, value);
        }

        /// <summary>
        /// Companies' ratings show on the offers while rating is enabled.
        /// </summary>
        public bool IsOfferRatingVisible
        {
            get => isOfferRatingVisible;
            set => SetProperty(ref isOfferRatingVisible, value);
        }

        public DateTime SelectedDateTime
        {
            get => selectedDateTime;
            set => SetProperty(ref selectedDateTime, value);
        }

        public DateTime MinimumDate
        {
            get => minimumDate;
            set => SetProperty(ref minimumDate, value);
        }

        public DateTime MaximumDate
        {
            get => maximumDate;
            set => SetProperty(ref maximumDate, value);
        }

        public bool IsBusinessOptionVisible
        {
            get => isBusinessOptionVisible;
            set => SetProperty(ref isBusinessOptionVisible, value);
        }

        public bool IsBusinessModeSelected
        {
            get => isBusinessModeSelected;
            set => SetProperty(ref isBusinessModeSelected, value);
        }

        /// <summary>
        /// The user's recent places.
        /// </summary>
        public List<AddressViewModel> NearbyAddresses
        {
            get => nearbyAddresses;
            set
            {
                // Never assign null: the computed visibility flags read Count on this list.
                SetProperty(ref nearbyAddresses, value);
                RaisePropertyChanged(nameof(IsNearbyAddressesVisible));
                RaisePropertyChanged(nameof(IsShortcutSectionVisible));
            }
        }

        public List<AddressViewModel> NearbyMeetingPoints
        {
            get => nearbyMeetingPoints;
            set
            {
                SetProperty(ref nearbyMeetingPoints, value);
                RaisePropertyChanged(nameof(IsNearbyMeetingPointsVisible));
                RaisePropertyChanged(nameof(IsShortcutSectionVisible));
            }
        }

        /// <summary>
        /// The home and work addresses of the profile.
        /// </summary>
        public List<AddressViewModel> ShortcutAddresses
        {
            get => shortcutAddresses;
            set
            {
                SetProperty(ref shortcutAddresses, value);
                RaisePropertyChanged(nameof(IsShortcutsVisible));
            }
        }

        public bool IsNearbyAddressesVisible => NearbyAddresses.Count > 0;
        public bool IsNearbyMeetingPointsVisible => NearbyMeetingPoints.Count > 0;
        /// <summary>
        /// The shortcut section shows when recent places or meeting points exist; the home/work row
        /// has its own flag.
        /// </summary>
        public bool IsShortcutSectionVisible => IsNearbyAddressesVisible || IsNearbyMeetingPointsVisible;
        public bool IsShortcutsVisible => ShortcutAddresses.Count > 0;

        public bool IsAppSelvino => SharedApp.AppName == SharedApp.AppNameSelvino;

        public bool IsCancellingOrder
        {
            get => isCancellingOrder;
            set => SetProperty(ref isCancellingOrder, value);
        }

        public bool IsSendingReceipt
        {
            get => isSendingReceipt;
            set => SetProperty(ref isSendingReceipt, value);
        }

        /// <summary>
        /// Keeps the content of the sections that reach the bottom of the screen above the
        /// navigation bar and the device's safe area.
        /// </summary>
        public Thickness BottomSectionPadding => new Thickness(0, 0, 0,
            (Device.RuntimePlatform == Device.Android ? SharedApp.AndroidNavigationBarHeight : 0) +
            SharedApp.NativePlatformService.GetDeviceSafeArea().Bottom);

        /// <summary>
        /// Falls back to the bundled placeholder when there is no user, profile or picture URL;
        /// UpdateUserInfo raises this property's change.
        /// </summary>
        public ImageSource AvatarImage => SharedApp.User?.Profile?.ProfilePictureUrl == null ? ImageSource.FromFile("MenuPlaceholder.png") : ImageSource.FromUri(SharedApp.User.Profile.ProfilePictureUrl);

        public List<OfferCategory> ProductCategories
        {
            get => productCategories;
            set => SetProperty(ref productCategories, value);
        }

        /// <summary>
        /// The offers of the selected category.
        /// </summary>
        public List<SegmentedOfferListItem> SegmentedOfferListItems
        {
            get => segmentedOfferListItems;
            set => SetProperty(ref segmentedOfferListItems, value);
        }

        public List<PaymentCards> PaymentCards
        {
            get => paymentCards;
            set => SetProperty(ref paymentCards, value);
        }

        public DelegateCommand MenuCommand { get; }
        /// <summary>
        /// "Private" or "Business".
        /// </summary>
        public DelegateCommand<string> SelectAppModeCommand { get; }
        /// <summary>
        /// "Origin" or "Destination": opens the address search for that address.
        /// </summary>
        public DelegateCommand<string> SearchAddressCommand { get; }
        public DelegateCommand<AddressViewModel> ChooseAddressFromShortcutCommand { get; }
        public DelegateCommand<AddressViewModel> SelectAddressFromMapCommand { get; }
        public DelegateCommand ConfirmMeetingPointCommand { get; }
        public DelegateCommand ConfirmDateTimeCommand { get; }
        public DelegateCommand ConfirmNoOfPassengersCommand { get; }
        public DelegateCommand NavigateBackCommand { get; }
        public DelegateCommand<SegmentedOfferListItem> OfferDetailsCommand { get; }
        /// <summary>
        /// A payment card's Id (int), or the name of another PaymentMethod such as "InCar" or
        /// "Vipps".
        /// </summary>
        public DelegateCommand<object> SelectPaymentMethodCommand { get; }
        public DelegateCommand AddPaymentCardCommand { get; }
        public DelegateCommand PlaceOrderCommand { get; }
        public DelegateCommand CancelTripCommand { get; }
        public DelegateCommand SendReceiptCommand { get; }

        #endregion

        #region Navigation

        /// <summary>
        /// Handles what the pages opened from here send back; any other arrival loads the user's
        /// data once, or opens the main page when no one is signed in.
        /// </summary>
        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            // Exactly one branch below runs, tried in this order; when parameters carry several
            // keys, only the first match is handled.
            base.OnNavigatedTo(parameters);

            if (parameters.TryGetValue("Origin", out AddressViewModel origin))
            {
                // Setting one address does not move on by itself; GoToNextStep checks whether both
                // ends are now known.
                OrderViewModelParameters.OriginAddress = origin;
                await GoToNextStep();
            }
            else if (parameters.TryGetValue("Destination", out AddressViewModel destination))
            {
                OrderViewModelParameters.DestinationAddress = destination;
                await GoToNextStep();
            }
            else if (parameters.ContainsKey("SkipDestination"))
            {
                SkipDestination = true;
                await GoToNextStep();
            }
            else if (parameters.TryGetValue("ChooseFromMap", out AddressMode addressMode))
            {
                // Kept so that SelectAddressFromMap knows which end the picked address fills.
                pickFromMapMode = addressMode;
                // A fresh address clears the previous pick, and an error label left from an
                // earlier attempt is hidden before the section shows.
                MapViewModel.PickFromMapAddress = new AddressViewModel();
                PickFromErrorLabelIsVisible = false;
                SharedApp.SectionController.AddSection(new SectionEventArgs { Section = Section.ChooseFromMap, Context = this });
                await MapViewModel.UpdatePickFromMapAddress();
            }
            // The order id comes as a Guid from the Vipps page and as a string from the orders page.
            else if (parameters.ContainsKey("VippsSuccess") || parameters.ContainsKey("WaitingRoomOrderSelected"))
            {
                // ToString turns either form of the id into the same text for OpenWaitingRoom.
                await OpenWaitingRoom(parameters["OrderId"].ToString());
            }
            else if (parameters.TryGetValue("OrderViewModelReturnedFromVippsCancel", out OrderViewModel unpaidOrder))
            {
                // The order waited for the payment, so it is dropped; the offer stays open to pay
                // another way.
                await SharedApp.OrderService.CancelOrder(unpaidOrder.Id);
            }
            else if (parameters.ContainsKey("RatingModal"))
            {
                // Copied onto the waiting-room order so it holds the rating that was just given
                // without fetching the order again.
                SelectedWaitingRoomOrder.Rating = parameters.GetValue<double>("Rating");
                SelectedWaitingRoomOrder.RatingText = parameters.GetValue<string>("RatingText");
            }
            else if (parameters.ContainsKey("NewPaymentCardWasAdded"))
            {
                // The card list is fetched again in full so the new card appears among the payment
                // choices.
                PaymentCards = await SharedApp.AccountsService.GetUserPaymentCards();
            }
            else if (!SharedApp.IsUserDataInitialized)
            {
                // Any other arrival, including the first one, loads user data. Once
                // IsUserDataInitialized is set, arrivals without a known key do nothing.
                await LoadUserData();
            }
        }

        /// <summary>
        /// Starts the check-in and fills the map screen for the signed-in user.
        /// </summary>
        private async Task LoadUserData()
        {
            // An empty stack means nothing is on screen yet, so the splash is shown and later
            // replaced by the map; a reload over existing sections skips both.
            var isFirstStart = SharedApp.SectionController.SectionStack.Count == 0;
            if (isFirstStart)
            {
                SharedApp.SectionController.AddSection(new SectionEventArgs { Section = Section.Splash, Context = this });
            }

            IsLoading = true;

            // The configuration is fetched before the profile, because the later steps read
            // SharedApp.AppConfiguration.
            await ConfigurationService.GetAppConfigurationSettingsAsync();
            var user = await SharedApp.AccountsService.GetSelvinoUserProfile();

            // No profile means no one is signed in, so the main page opens. IsUserDataInitialized
            // stays false, so a later arrival tries again.
            if (user == null)
            {
                await NavigationService.NavigateAsync($"{nameof(PrismNavigationPage)}/{nameof(MainPage)}", null, true, false);
                return;
            }

            // Set before the remaining awaits, so a navigation arriving during them does not start
            // a second load.
            SharedApp.IsUserDataInitialized = true;

            // On a true result the recent places are read from SharedApp.User; on false the
            // previous list stays.
            if (await SharedApp.AccountsService.GetRecentAddresses())
            {
                NearbyAddresses = SharedApp.User.RecentPlaces;
            }

            PaymentCards = await SharedApp.AccountsService.GetUserPaymentCards();

            // The business switch shows only when business mode is enabled and the user belongs to
            // a business.
            if (SharedApp.AppConfiguration.IsBusinessModeEnabled)
            {
                IsBusinessOptionVisible = await SharedApp.AccountsService.GetMyBusiness() != null;
            }

            // Meeting points and the zones an address must lie in come from the services.
            if (SharedApp.IsAppNorviria)
            {
                // A null result leaves the zones, the zone sets and the meeting points as they
                // were.
                var coverage = await NorviRiaDispatchService.GetNearbyCoverageAndStations();
                if (coverage != null)
                {
                    // The lists are cleared and refilled in place, so anything already holding
                    // them sees the new contents.
                    NorviRiaDispatchService.NearbyZones.Zones.Clear();
                    NorviRiaDispatchService.NearbyZones.Zones.AddRange(coverage.Zones);
                    NorviRiaDispatchService.ServiceZoneSets.ZoneSets.Clear();
                    NorviRiaDispatchService.ServiceZoneSets.ZoneSets.AddRange(coverage.ZoneSets);
                    // Only zones flagged as meeting points become shortcuts; each keeps its zone
                    // id.
                    NearbyMeetingPoints = coverage.Zones.Where(z => z.IsMeetingPoint)
                        .Select(z => new AddressViewModel { Address = z.Address, IsMeetingPoint = true, ZoneId = z.Id })
                        .ToList();
                }
            }

            // On first start the splash gives way to the map only after the data the map needs has
            // loaded.
            if (isFirstStart)
            {
                SharedApp.SectionController.RemoveSection(new SectionEventArgs { Section = Section.Splash });
                SharedApp.SectionController.AddSection(new SectionEventArgs { Section = Section.Map, Context = this });
            }

            // Once the map shows, the zones show as areas on it and the meeting points as stops.
            if (SharedApp.IsAppNorviria)
            {
                foreach (var zone in NorviRiaDispatchService.NearbyZones.Zones)
                {
                    // The zone id makes layer and source names unique, e.g. zone 7 gives
                    // "zone-7-layer" and "zone-7-source"; the theme's AppAccentColorString is
                    // passed with 0.2.
                    MapViewModel.AddPolygonLayerToMap($"zone-{zone.Id}-layer", $"zone-{zone.Id}-source",
                        Application.Current.Resources["AppAccentColorString"].ToString(), 0.2, zone.CoveragePositions);
                    if (zone.IsMeetingPoint)
                    {
                        MapViewModel.AddMeetingPointLayerToMap($"meetingpoint-{zone.Id}-layer", $"meetingpoint-{zone.Id}-source", zone.Address.LatLng);
                    }
                }
            }

            // Started once the map shows, which is when nearby cars are shown.
            JobHelper.CreateNewJob(new JobHelper.Job
            { Name = "CheckInJob", Action = CheckInService.UpdateCheckin, Interval = TimeSpan.FromSeconds(10) });

            // The user's dot follows the position from the last known one on.
            CrossGeolocator.Current.PositionChanged += UserLocationChanged;
            // The handler is attached before the last known position is read, so a change arriving
            // meanwhile is not missed.
            var lastKnownPosition = await GeoLocatorHelper.GetLastKnownLocationAsync();
            if (lastKnownPosition != null)
            {
                // A null sender is enough because UserLocationChanged reads only the event args.
                UserLocationChanged(null, new PositionEventArgs(lastKnownPosition));
            }
            // The map opens on the user where the configuration says so and the position is
            // known, otherwise on the configured area; the pick-from-map centre follows the camera.
            if (lastKnownPosition != null && SharedApp.AppConfiguration.UserPositionShouldOverrideDefaultLocation)
            {
                MapViewModel.AnimateCameraToPoint(new LatLng(lastKnownPosition.Latitude, lastKnownPosition.Longitude));
            }
            else
            {
                MapViewModel.MoveMapToConfigurationBounds();
            }
            // Started after the handler is attached, so the first live fix reaches the map.
            await GeoLocatorHelper.StartLocationListeningAsync();

            IsLoading = false;
        }

        private void UserLocationChanged(object sender, PositionEventArgs e)
        {
            // Called by the geolocator and once directly from LoadUserData; the position's
            // accuracy is passed on with it.
            MapViewModel.UpdateUserLocationLayer(new LatLng(e.Position.Latitude, e.Position.Longitude), e.Position.Accuracy);
        }

        private void UpdateAppConfiguration(AppConfiguration appConfiguration)
        {
            // Values are copied, so a later change in the configuration shows only when the next
            // update event arrives.
            CanPreOrder = appConfiguration.CanPreOrder;
            IsOfferRatingVisible = appConfiguration.IsRatingEnabled;
            MaximumNumberOfPassengers = appConfiguration.MaximumNumberOfPassengers;
        }

        /// <summary>
        /// Going out of service opens the status page once, over the map; the page closes itself
        /// when the service is back.
        /// </summary>
        private void ShowAppStatus(AppConfiguration appConfiguration)
        {
            // Opens the page only when the status changes into OutOfService; further OutOfService
            // updates find appStatus already set and do nothing.
            if (appConfiguration.Status == AppStatus.OutOfService && appStatus != AppStatus.OutOfService)
            {
                // Not awaited because this event handler is synchronous.
                _ = NavigationService.NavigateAsync($"{nameof(PrismNavigationPage)}/{nameof(AppStatusPage)}", useModalNavigation: true);
            }
            // Updated after the check so the comparison above sees the previous status.
            appStatus = appConfiguration.Status;
        }

        private void UpdateUserInfo()
        {
            RaisePropertyChanged(nameof(AvatarImage));

            // Home comes before work; a profile with neither gives an empty list, which hides the
            // shortcuts row.
            var shortcuts = new List<AddressViewModel>();
            if (SharedApp.User?.Profile?.HomeAddress != null)
            {
                shortcuts.Add(new AddressViewModel { Address = SharedApp.User.Profile.HomeAddress, AddressItemType = AddressItemType.Home });
            }
            if (SharedApp.User?.Profile?.WorkAddress != null)
            {
                shortcuts.Add(new AddressViewModel { Address = SharedApp.User.Profile.WorkAddress, AddressItemType = AddressItemType.Work });
            }
            ShortcutAddresses = shortcuts;
        }

        private void ToggleMenu()
        {
            SharedApp.EventAggregator.GetEvent<ToggleMenuIsPresentedEvent>().Publish(true);
        }

        private void SelectAppMode(string appMode)
        {
            // Any text other than "Business" selects private mode; the choice is stored on
            // SharedApp.User, where ShowOffers reads it when building the price request.
            IsBusinessModeSelected = appMode == "Business";
            SharedApp.User.IsBusinessModeActive = IsBusinessModeSelected;
        }

        private void NavigateBack()
        {
            SharedApp.SectionController.NavigateBack(this);
        }

        #endregion

        #region Addresses and pickup time

        /// <summary>
        /// The search is biased to the origin once it is known, otherwise to the user's position.
        /// </summary>
        private async void SearchAddress(string addressMode)
        {
            // Disabled before the first await so a second tap cannot open the search twice.
            CanExecuteCommand = false;

            var origin = OrderViewModelParameters.OriginAddress;
            var address = addressMode == "Origin" ? origin : OrderViewModelParameters.DestinationAddress;
            // The current title of that address goes under the mode's own key, or empty text when
            // there is none, e.g. Origin titled "Main St 1" sends {"Origin": "Main St 1"}.
            var navigationParameters = new NavigationParameters { { addressMode, address.TitleLabel ?? "" } };

            // A null origin.Address means no origin yet; the bias then falls back to the last
            // known device position, and is left out entirely when that is unknown.
            if (origin.Address != null)
            {
                navigationParameters.Add("originCoordinate", origin.Address.LocationCoordinate);
            }
            else
            {
                var position = await GeoLocatorHelper.GetLastKnownLocationAsync();
                if (position != null)
                {
                    navigationParameters.Add("currentPosition", new LatLng(position.Latitude, position.Longitude));
                }
            }

            // OnNavigatedTo handles the "Origin" or "Destination" key that comes back.
            await NavigationService.NavigateAsync($"{nameof(PrismNavigationPage)}/{nameof(AddressSearchPage)}", navigationParameters, true);

            // Enabled again once the navigation call has completed.
            CanExecuteCommand = true;
        }

        /// <summary>
        /// A shortcut fills the origin first, then the destination.
        /// </summary>
        private async void ChooseAddressFromShortcut(AddressViewModel address)
        {
            // Once both ends are set, each further shortcut replaces the destination.
            if (OrderViewModelParameters.OriginAddress.Address == null)
            {
                OrderViewModelParameters.OriginAddress = address;
            }
            else
            {
                OrderViewModelParameters.DestinationAddress = address;
            }

            await GoToNextStep();
        }

        /// <summary>
        /// Nothing happens until the address under the pin is known. The apps with zones take only
        /// an address inside one.
        /// </summary>
        private async void SelectAddressFromMap(AddressViewModel address)
        {
            if (address?.Address == null)
            {
                return;
            }

            if (SharedApp.IsAppNorviria)
            {
                // The first zone whose coverage polygon contains the point is used, so overlapping
                // zones resolve in list order.
                var zone = NorviRiaDispatchService.NearbyZones.Zones.FirstOrDefault(z =>
                    NorviRiaDispatchService.IsPointInPolygon(z.CoveragePositions, address.Address.LocationCoordinate));
                if (zone == null)
                {
                    PickFromErrorLabel = LocalizationHelper.GetLocalizedString("Error_Address_Not_In_Valid_Zone");
                    PickFromErrorLabelIsVisible = true;
                    return;
                }

                // The zone id travels with the address for later zone-set checks such as
                // AddressesIsInZoneSet.
                address.ZoneId = zone.Id;
            }

            PickFromErrorLabelIsVisible = false;
            // The pick section is left before GoToNextStep may add the next one.
            SharedApp.SectionController.NavigateBack(this);

            // Any mode other than Origin fills the destination.
            if (pickFromMapMode == AddressMode.Origin)
            {
                OrderViewModelParameters.OriginAddress = address;
            }
            else
            {
                OrderViewModelParameters.DestinationAddress = address;
            }

            await GoToNextStep();
        }

        /// <summary>
        /// The confirmed meeting point fills the origin first, then the destination. The
        /// confirmation step is done either way, so it leaves the stack.
        /// </summary>
        private async void ConfirmMeetingPoint()
        {
            // ActiveMeetingPoint is read as a zone; its address and id form the meeting-point
            // address.
            var zone = MapViewModel.ActiveMeetingPoint;
            var meetingPoint = new AddressViewModel { Address = zone.Address, IsMeetingPoint = true, ZoneId = zone.Id };

            SharedApp.SectionController.SectionStack.Pop();

            if (OrderViewModelParameters.OriginAddress.Address == null)
            {
                OrderViewModelParameters.OriginAddress = meetingPoint;
                // With only the origin set, the back button is hidden and the confirm section
                // removed; nothing moves on until a destination is chosen.
                IsNavigateBackVisible = false;
                SharedApp.SectionController.RemoveSection(new SectionEventArgs { Section = Section.ConfirmMeetingPoint });
                return;
            }

            OrderViewModelParameters.DestinationAddress = meetingPoint;
            // Passes on whether the point was picked on the map, so the picker section is added
            // with that flag.
            await GoToNextStep(MapViewModel.PickedMeetingPointFromMap);
        }

        /// <summary>
        /// Once the origin and the destination (or its skip) are chosen, the route is drawn and the
        /// pickup time is asked for.
        /// </summary>
        private async Task GoToNextStep(bool pickedMeetingPointFromMap = false)
        {
            // Miritec rides fixed routes: the origin alone leads to the route offers near it.
            if (SharedApp.AppName == SharedApp.AppNameMiritec && OrderViewModelParameters.OriginAddress.Address != null)
            {
                await MiritecViewModel.ShowOffers(OrderViewModelParameters.OriginAddress.Address.LatLng.Lat, OrderViewModelParameters.OriginAddress.Address.LatLng.Long);
                return;
            }

            // Returns until both ends are known, or the origin is known and SkipDestination is
            // set, so calling this early does nothing.
            if (OrderViewModelParameters.OriginAddress.Address == null ||
                (OrderViewModelParameters.DestinationAddress.Address == null && !SkipDestination))
            {
                return;
            }

            // The picker range is worked out from the present moment on every call, e.g. with a
            // PreOrderLimit of 7 days at 10:00 the latest pickup is 10:00 seven days later; with
            // no limit there is no upper bound.
            MinimumDate = DateTime.Now;
            SelectedDateTime = MinimumDate;
            MaximumDate = SharedApp.AppConfiguration.PreOrderLimit == null ? DateTime.MaxValue : MinimumDate + SharedApp.AppConfiguration.PreOrderLimit.Value;

            // Added before the route is fetched, so the picker shows while the route is still
            // loading.
            SharedApp.SectionController.AddSection(new SectionEventArgs
            {
                Section = Section.DateTimePicker,
                PickedMeetingPointFromMap = pickedMeetingPointFromMap,
                Context = this
            });

            // DestinationAddress is passed even when the destination was skipped; its Address is
            // then null.
            await MapViewModel.UpdateMapRouteAnnotations(OrderViewModelParameters.OriginAddress, OrderViewModelParameters.DestinationAddress);
        }

        private async void ConfirmDateTime()
        {
            // Without pre-ordering the chosen time is ignored and the pickup is now.
            OrderViewModelParameters.PickupTime = CanPreOrder ? SelectedDateTime : DateTime.Now;
            PickupTimeConfirmed = true;

            // When passengers are asked for first, ShowOffers waits for ConfirmNoOfPassengers;
            // otherwise the count already on OrderViewModelParameters is used.
            if (SharedApp.AppConfiguration.AskForNumberOfPassengerBeforeOffer)
            {
                SharedApp.SectionController.AddSection(new SectionEventArgs { Section = Section.NumberOfPassengerPicker, Context = this });
                return;
            }

            await ShowOffers();
        }

        private async void ConfirmNoOfPassengers()
        {
            OrderViewModelParameters.NoOfPassengers = SliderNoOfPassengers;
            await ShowOffers();
        }

        /// <summary>
        /// Clears the pickup address and its pin.
        /// </summary>
        public void ClearFromAddress()
        {
            // Replaced with an empty address rather than null, since the booking steps test
            // OriginAddress.Address.
            OrderViewModelParameters.OriginAddress = new AddressViewModel();
            MapViewModel.ActiveMeetingPoint = null;
            // The layer is removed before its source, because a map layer depends on its source.
            MapViewModel.RemoveExistingLayer("from-address-layer");
            MapViewModel.RemoveExistingSource("from-address-source");
        }

        /// <summary>
        /// Starts a new booking: a new trip, no offers and no route.
        /// </summary>
        public void ResetTravelParameters()
        {
            OrderViewModelParameters = new OrderViewModel();
            SliderNoOfPassengers = 1;
            CampaignCode = null;
            MessageToCar = null;
            OrderNote = null;
            // PlaceOrder reuses priceRequest, so after a reset an order needs ShowOffers to run
            // again.
            priceRequest = null;
            SegmentedOfferListItems = null;
            ProductCategories = null;
            MapViewModel.ClearRouteAnnotations();
        }

        /// <summary>
        /// Whether the zone shares a zone set with the origin's zone.
        /// </summary>
        public bool AddressesIsInZoneSet(Guid zoneId)
        {
            // OriginAddress.Address must be set before this is called; the connected zone ids are
            // recomputed from the origin's coordinate on each call.
            return NorviRiaDispatchService.GetConnectedZoneIds(NorviRiaDispatchService.NearbyZones.Zones,
                NorviRiaDispatchService.ServiceZoneSets.ZoneSets,
                OrderViewModelParameters.OriginAddress.Address.LocationCoordinate).Contains(zoneId);
        }

        #endregion

        #region Offers and order

        /// <summary>
        /// Offers that cannot be ordered in the app show disabled; the apps with zones show the
        /// shuttle card. The first category with offers is selected.
        /// </summary>
        private async Task ShowOffers()
        {
            // The section is shown before pricing starts, and IsLoading covers the wait.
            SharedApp.SectionController.AddSection(new SectionEventArgs { Section = Section.Offers, Context = this });

            IsLoading = true;

            // The legs are the origin and, unless skipped, the destination; only the first leg
            // carries a time, and only when TravelLater is set.
            var legs = new List<Leg>
            {
                new Leg
                {
                    Address = ToLegAddress(OrderViewModelParameters.OriginAddress),
                    ArriveAt = OrderViewModelParameters.TravelLater ? OrderViewModelParameters.PickupTime : (DateTime?)null
                }
            };
            if (OrderViewModelParameters.DestinationAddress.Address != null)
            {
                legs.Add(new Leg { Address = ToLegAddress(OrderViewModelParameters.DestinationAddress) });
            }

            // In business mode the offers are asked for the user's business.
            priceRequest = new PriceRequest { PassengerCount = OrderViewModelParameters.NoOfPassengers, BusinessId = SharedApp.User.IsBusinessModeActive ? SharedApp.User.Business.Id : (Guid?)null, Legs = legs };
            // A null category list or offer list from the service is treated as empty below.
            var (categories, offers) = await SharedApp.PricingService.GetOffers(priceRequest);

            // Template choice: an offer that cannot be ordered in the app is disabled whatever the
            // app; otherwise the zone app's card, else the normal active card.
            allOfferListItems = (offers ?? new List<CompanyOffer>()).Select(offer => new SegmentedOfferListItem
            {
                Offer = offer,
                IsElectricVehicle = offer.IsElectricVehicle,
                OfferDataTemplate = !offer.CompanyDetails.CanOrderInApp ? OfferDataTemplate.Disabled
                    : SharedApp.IsAppNorviria ? OfferDataTemplate.NorviRia : OfferDataTemplate.Active
            }).ToList();

            ProductCategories = categories ?? new List<OfferCategory>();
            foreach (var category in ProductCategories)
            {
                // Every category gets the shared command, so tapping one calls SelectCategory with
                // that category.
                category.CategorySelectedCommand = categorySelectedCommand;
            }
            // Picks the first category, in service order, that has at least one offer, e.g. A with
            // none and B with two selects B; if none has offers, null is passed and every offer
            // shows.
            SelectCategory(ProductCategories.FirstOrDefault(c => allOfferListItems.Any(i => ((CompanyOffer)i.Offer).Category == c.Name)));

            IsLoading = false;
        }

        private static SegmentedOffersAddress ToLegAddress(AddressViewModel address)
        {
            // Needs address.Address set; fields are renamed for the service: SpecificAddress to
            // FriendlyName, PostCode to ZipCode, Municipality to City.
            return new SegmentedOffersAddress
            {
                FriendlyName = address.Address.SpecificAddress,
                StreetName = address.Address.StreetName,
                HouseNumber = address.Address.HouseNumber,
                HouseLetter = address.Address.HouseLetter,
                District = address.Address.District,
                ZipCode = address.Address.PostCode,
                City = address.Address.Municipality,
                Latitude = address.Address.LatLng.Lat,
                Longitude = address.Address.LatLng.Long
            };
        }

        /// <summary>
        /// Without a category every offer shows.
        /// </summary>
        private void SelectCategory(OfferCategory category)
        {
            foreach (var productCategory in ProductCategories)
            {
                // Compared by reference, so exactly one category is marked, or none when category
                // is null.
                productCategory.IsSelected = productCategory == category;
            }

            SelectedSegmentedOfferCategoryDescription = category?.Description;
            // Offers match a category by exact, case-sensitive name.
            SegmentedOfferListItems = allOfferListItems.Where(i => category == null || ((CompanyOffer)i.Offer).Category == category.Name).ToList();
        }

        /// <summary>
        /// The payment options are those the company takes; paying in the app needs payment
        /// enabled, company billing needs business mode. No option is selected yet.
        /// </summary>
        private void ShowOfferDetails(SegmentedOfferListItem item)
        {
            var offer = (CompanyOffer)item.Offer;

            // Each flag needs the offer to list that method; the in-app and company-billing
            // options also need the switches tested alongside.
            item.IsPayInAppPaymentOptionEnabled = SharedApp.AppConfiguration.IsPaymentEnabled && offer.PaymentMethods.Contains(PaymentMethod.InApp);
            item.IsPayInCarPaymentOptionEnabled = offer.PaymentMethods.Contains(PaymentMethod.InCar);
            item.IsPayTaxameterPriceInCarPaymentOptionEnabled = offer.PaymentMethods.Contains(PaymentMethod.InCarTaxameter);
            item.IsVippsPaymentOptionEnabled = offer.PaymentMethods.Contains(PaymentMethod.Vipps);
            item.IsCompanyBillingPaymentOptionEnabled = IsBusinessModeSelected && SharedApp.AppConfiguration.IsCompanyBillingEnabled && offer.PaymentMethods.Contains(PaymentMethod.CompanyBilling);
            item.IsOfferPrePaidTicketOptionEnabled = offer.PaymentMethods.Contains(PaymentMethod.PrepaidTicket);
            item.IsFreePaymentOptionEnabled = offer.PaymentMethods.Contains(PaymentMethod.Free);
            // Called once, after all seven flags are set.
            item.NotifyPropertyChangedManual();

            // A new order view model on each opening; the addresses are the same objects as on
            // OrderViewModelParameters, not copies.
            SelectedOrderViewModel = new OrderViewModel
            {
                OfferViewModel = item,
                CompanyId = offer.CompanyId,
                CompanyName = offer.CompanyDetails.Name,
                OriginAddress = OrderViewModelParameters.OriginAddress,
                DestinationAddress = OrderViewModelParameters.DestinationAddress,
                PickupTime = OrderViewModelParameters.PickupTime,
                NoOfPassengers = OrderViewModelParameters.NoOfPassengers
            };
            // Must come after SelectedOrderViewModel is set, because SelectPaymentMethod writes
            // the flags on its offer.
            SelectPaymentMethod(nameof(PaymentMethod.NotSelected));

            SharedApp.SectionController.AddSection(new SectionEventArgs { Section = Section.OfferDetails, Context = this });
        }

        /// <summary>
        /// A card marks itself as the chosen one; the other options show through the offer's
        /// default flags.
        /// </summary>
        private async void SelectPaymentMethod(object paymentMethod)
        {
            foreach (var card in PaymentCards ?? new List<PaymentCards>())
            {
                // Only an int argument marks a card; a method name unmarks every card.
                card.IsDefault = paymentMethod is int cardId && card.Id == cardId;
            }

            // "as int?" gives null for a string, so the card id stays null unless a card was
            // chosen.
            selectedPaymentCardId = paymentMethod as int?;
            // Names parse to the enum, e.g. "Vipps" gives PaymentMethod.Vipps, while a card id
            // gives InApp.
            selectedPaymentMethod = selectedPaymentCardId != null ? PaymentMethod.InApp : (PaymentMethod)Enum.Parse(typeof(PaymentMethod), paymentMethod.ToString());

            var offer = SelectedOrderViewModel.OfferViewModel;
            // Exactly one flag is true, the chosen one; InApp has no flag here, as the card's
            // IsDefault marks it.
            offer.IsPayInCarDefaultPaymentOption = selectedPaymentMethod == PaymentMethod.InCar;
            offer.IsPayTaxameterPriceInCarDefaultPaymentOption = selectedPaymentMethod == PaymentMethod.InCarTaxameter;
            offer.IsVippsDefaultPaymentOption = selectedPaymentMethod == PaymentMethod.Vipps;
            offer.IsCompanyBillingDefaultPaymentOption = selectedPaymentMethod == PaymentMethod.CompanyBilling;
            offer.IsOfferPrePaidTicketDefaultPaymentOption = selectedPaymentMethod == PaymentMethod.PrepaidTicket;
            offer.IsFreeDefaultPaymentOption = selectedPaymentMethod == PaymentMethod.Free;

            // The chosen card becomes the user's default card.
            if (selectedPaymentCardId != null)
            {
                await SharedApp.AccountsService.SetPaymentCardAsDefault(selectedPaymentCardId.Value);
            }
        }

        private async void AddPaymentCard()
        {
            CanExecuteCommand = false;
            // OnNavigatedTo reloads the cards when NewPaymentCardWasAdded comes back.
            await NavigationService.NavigateAsync($"{nameof(PrismNavigationPage)}/{nameof(PaymentCardsPage)}", null, true);
            CanExecuteCommand = true;
        }

        /// <summary>
        /// Vipps orders are paid on the Vipps page first; the others open in the waiting room.
        /// </summary>
        private async void PlaceOrder()
        {
            // Checked before anything is disabled, so the alert leaves the commands enabled.
            if (selectedPaymentMethod == PaymentMethod.NotSelected)
            {
                await PageDialogService.DisplayAlertAsync("", LocalizationHelper.GetLocalizedString("Error_NoSelectedPaymentMethod"), "OK");
                return;
            }

            CanExecuteCommand = false;
            IsLoading = true;

            // CampaignCode is attached only when ordering; the offers were priced before it was
            // set.
            priceRequest.DiscountCode = CampaignCode;
            var orderId = await SharedApp.OrderService.PlaceOrder(priceRequest, SelectedOrderViewModel.CompanyId,
                selectedPaymentMethod, selectedPaymentCardId, MessageToCar, OrderNote);

            IsLoading = false;

            // A null id means no order was placed; the offer stays open for another try.
            if (orderId == null)
            {
                await PageDialogService.DisplayAlertAsync(LocalizationHelper.GetLocalizedString("Failed"), LocalizationHelper.GetLocalizedString("Error_TryAgain"), LocalizationHelper.GetLocalizedString("Ok"));
            }
            else if (selectedPaymentMethod == PaymentMethod.Vipps)
            {
                // Stored on the order view model handed to the payment page; after a cancelled
                // payment OnNavigatedTo cancels by that Id.
                SelectedOrderViewModel.Id = orderId.ToString();
                await NavigationService.NavigateAsync($"{nameof(PrismNavigationPage)}/{nameof(VippsPaymentPage)}", new NavigationParameters
                {
                    { "OrderId", orderId.Value },
                    { nameof(OrderViewModel), SelectedOrderViewModel }
                }, true);
            }
            else
            {
                await OpenWaitingRoom(orderId.ToString());
            }

            CanExecuteCommand = true;
        }

        #endregion

        #region Waiting room

        /// <summary>
        /// Shows the order in the waiting room, opening the room unless it is open already.
        /// </summary>
        internal async Task OpenWaitingRoom(string orderId)
        {
            IsLoading = true;
            // IsLoading is cleared before the null check, so a failed fetch changes nothing on
            // screen.
            var order = await SharedApp.OrderService.GetOrderDetails(orderId);
            IsLoading = false;

            if (order == null)
            {
                return;
            }

            // Pricing details show only for a positive amount, e.g. 0 hides them.
            order.IsPricingDetailsVisible = order.Amount > 0;
            SelectedWaitingRoomOrder = order;

            // The section stack must not be empty here; opening an order while the room is already
            // on top only swaps its contents.
            if ((Section)SharedApp.SectionController.SectionStack.Peek() != Section.WaitingRoom)
            {
                SharedApp.SectionController.AddSection(new SectionEventArgs { Section = Section.WaitingRoom, Context = this });
            }
        }

        /// <summary>
        /// The first pickup and arrival times are kept, so later estimates show as delays. While
        /// the car is on its way or driving, it follows on the map; a finished trip not yet rated
        /// asks for a rating once.
        /// </summary>
        private async void UpdateWaitingRoomOrder(List<OrderUpdate> orderUpdates)
        {
            var order = SelectedWaitingRoomOrder;
            // Matched by the id's text; updates for other orders, and every update while no order
            // is shown (Id null), are ignored.
            var update = orderUpdates.Find(ou => ou.Id.ToString() == order.Id);
            if (update == null)
            {
                return;
            }

            // DateTime.MinValue means not yet recorded, so only the first estimate is kept as the
            // baseline, e.g. a first 10:00 stays while later updates move PickupTime to 10:05.
            if (order.OldPickUpTime == DateTime.MinValue)
            {
                order.OldPickUpTime = order.PickupTime;
            }
            order.PickupTime = update.EstimatedPickup;
            // Arrival is followed only for orders that had an arrival time from the start.
            if (order.ArrivalTime != null)
            {
                if (order.OldArrivalTime == DateTime.MinValue)
                {
                    order.OldArrivalTime = order.ArrivalTime.Value;
                }
                order.ArrivalTime = update.EstimatedDropoff;
            }

            order.OrderStatus = update.OrderStatus;
            order.PaymentStatus = update.PaymentStatus;
            order.CanCancel = update.CanCancel;
            order.HasReceipt = update.HasReceipt;
            // Rounded up to whole minutes, e.g. 4 min 10 s shows as "5" followed by the localized
            // unit.
            order.WaitingTimeInMinutes = $"{(int)Math.Ceiling(update.CarTracking.WaitingTime.TotalMinutes)} {LocalizationHelper.GetLocalizedString("Format_Minutes")}";
            order.IsWaitingTimeVisible = order.IsCarOnItsWay;

            // Only these three status strings fetch a position; the comparison is exact and
            // case-sensitive.
            if (update.OrderStatus == "OnItsWay" || update.OrderStatus == "Arrived" || update.OrderStatus == "PassengerOnBoard")
            {
                var tracking = await SharedApp.OrderService.GetTracking(order.Id);
                // The waiting room may have been left while the position was fetched.
                if (tracking != null && order.Id != null)
                {
                    MapViewModel.UpdateMapTrackingAnnotation(tracking);
                }
            }

            // IsRatingEnabled is turned off before navigating, so later Finished updates do not
            // open the rating page again.
            if (update.OrderStatus == "Finished" && update.Rating == null && order.IsRatingEnabled && SharedApp.AppConfiguration.IsRatingEnabled)
            {
                order.IsRatingEnabled = false;
                await NavigationService.NavigateAsync($"{nameof(PrismNavigationPage)}/{nameof(RatingPage)}", new NavigationParameters { { "OrderId", update.Id } }, true);
            }
        }

        /// <summary>
        /// Removes the car of the tracked order from the map.
        /// </summary>
        public void ClearTracking()
        {
            // The layer goes before its source, as in ClearFromAddress.
            MapViewModel.RemoveExistingLayer("trackingCar-layer");
            MapViewModel.RemoveExistingSource("trackingCar-source");
        }

        private async void CancelTrip()
        {
            // Declining returns before any command is disabled.
            if (!await PageDialogService.DisplayAlertAsync(LocalizationHelper.GetLocalizedString("CancelOrder"), LocalizationHelper.GetLocalizedString("Order_ConfirmCancel"), LocalizationHelper.GetLocalizedString("Label_Yes"), LocalizationHelper.GetLocalizedString("Label_No")))
            {
                return;
            }

            CanExecuteCommand = false;
            IsCancellingOrder = true;

            // On success the status is set to "Canceled" locally at once, without waiting for the
            // next update.
            if (await SharedApp.OrderService.CancelOrder(SelectedWaitingRoomOrder.Id))
            {
                SelectedWaitingRoomOrder.OrderStatus = "Canceled";
                SelectedWaitingRoomOrder.CanCancel = false;
            }
            else
            {
                await PageDialogService.DisplayAlertAsync("", LocalizationHelper.GetLocalizedString("Error_CancelOrder"), "OK");
            }

            IsCancellingOrder = false;
            CanExecuteCommand = true;
        }

        private async void SendReceipt()
        {
            CanExecuteCommand = false;
            IsSendingReceipt = true;

            // Both outcomes show a dialog; the result chooses which localized title is used.
            var isSent = await SharedApp.OrderService.SendReceipt(SelectedWaitingRoomOrder.Id);

            IsSendingReceipt = false;
            await PageDialogService.DisplayAlertAsync(LocalizationHelper.GetLocalizedString(isSent ? "Success" : "Failed"), "", LocalizationHelper.GetLocalizedString("Ok"));
            CanExecuteCommand = true;
        }

        #endregion
    }
}
