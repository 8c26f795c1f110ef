/*
 * Drives the driver's dashboard screen. On navigation it checks connectivity, the profile and the
 * selected service, puts the vehicle on duty, and starts both a polling job for instructions and
 * location reporting. Instruction updates arrive through DriverInstructionCheckinEvent or after
 * the driver's own actions. They are merged, under a semaphore, into the grouped
 * ExpandableDriverInstructions, and routes and pickup/dropoff pins are redrawn on the map. Pickup,
 * dropoff, cancel and no-show actions are queued in OrderUpdates and sent in one batch once four
 * seconds pass without a new action, with the order commands disabled meanwhile. Break and
 * off-duty changes go through a confirmation, a server call and SetDriverStatusesAsync, while a
 * static five-second timer and the static check-in service are shared by every instance.
 */
using GeoJSON.Net.Geometry;
using Microsoft.AppCenter.Crashes;
using Naxam.Controls.Forms;
using Naxam.Mapbox;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Plugin.SimpleAudioPlayer;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Shared.Forms;
using Shared.Forms.Models;
using SharedForms;
using SharedForms.Controls;
using SharedForms.DependecyServices;
using SharedForms.Models;
using SharedForms.Resources;
using SharedForms.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using System.Timers;
using System.IO;
using SharedForms.Events;
using selvino.Core;
using selvino.Views.Driver.Popups;
using selvino.Helpers;
using selvino.Services;
using SharedForms.ViewModels;
using Timer = System.Timers.Timer;

namespace selvino.ViewModels
{
    public class DriverDashboardPageViewModel : ViewModelBase
    {
        public ObservableCollection<ExpandableDriverInstruction> ExpandableDriverInstructions { get; } = new ObservableCollection<ExpandableDriverInstruction>();

        /// <summary>
        /// Wires commands to handlers, replaces the shared status timer and subscribes to
        /// orientation and check-in events. Map location updates are hooked later, in
        /// MapFinishedRendering, once the map style has loaded.
        /// </summary>
        public DriverDashboardPageViewModel(INavigationService navigationService, IPageDialogService dialogService, IPushService pushService) : base(navigationService, dialogService)
        {
            PushService = pushService;
            MenuCommand = new DelegateCommand(ToggleMenu);
            GoOffDutyCommand = new DelegateCommand(GoOffDuty);
            GoOnOffBreakCommand = new DelegateCommand(GoOnOffBreak);
            ShowOptionsCommand = new DelegateCommand(ShowOptions);
            ShowSoundOptionsCommand = new DelegateCommand(ShowSoundOptions);
            SelectSoundCommand = new DelegateCommand<string>(SelectInstructionsSound);
            TestSoundCommand = new DelegateCommand<string>(TestSound);
            SelectInstructionCommand = new DelegateCommand<DriverInstruction>(SelectInstructionFromCommand);
            // The commands that change orders observe CanExecuteCommand, so they stay disabled
            // while UpdateOrder sends the queued updates and refreshes the list.
            RemoveUpdateFromListCommand = new DelegateCommand<DriverInstruction>(RemoveUpdateFromList).ObservesCanExecute(() => CanExecuteCommand);
            RemoveAllUpdatesFromListCommand = new DelegateCommand<ExpandableDriverInstruction>(RemoveAllUpdatesFromList).ObservesCanExecute(() => CanExecuteCommand);
            PickupPassengerCommand = new DelegateCommand<DriverInstruction>(PickupPassenger).ObservesCanExecute(() => CanExecuteCommand);
            FinishAllInstructionsCommand = new DelegateCommand<ExpandableDriverInstruction>(FinishAllInstructions).ObservesCanExecute(() => CanExecuteCommand);
            DropoffPassengerCommand = new DelegateCommand<DriverInstruction>(DropoffPassenger).ObservesCanExecute(() => CanExecuteCommand);
            CancelOrderCommand = new DelegateCommand<DriverInstruction>(CancelOrder).ObservesCanExecute(() => CanExecuteCommand);
            NoShowPassengerCommand = new DelegateCommand<DriverInstruction>(NoShowPassenger).ObservesCanExecute(() => CanExecuteCommand);
            NavigateToAddressCommand = new DelegateCommand<Address>(NavigateToAddress).ObservesCanExecute(() => CanExecuteCommand);
            CallPassengerCommand = new DelegateCommand(CallPassenger);
            RegionChangedCommand = new DelegateCommand<object>(Helpers.DebounceHelpers.Debounce<object>(RegionDidChange, 150));
            ToggleInstructionListViewVisibilityCommand = new DelegateCommand(ToggleInstructionListViewVisibility);
            ToggleInstructionHistoryListViewVisibilityCommand = new DelegateCommand(ToggleInstructionHistoryListViewVisibility);
            ShowMessageToDriverCommand = new DelegateCommand<string>(ShowMessageToDriver);
            ShowErrorCommand = new DelegateCommand(ShowErrors);
            ExpandExpandableInstructionsCommand = new DelegateCommand<ExpandableDriverInstruction>(ExpandExpandableInstructions);
            DidFinishLoadingStyleCommand = new DelegateCommand<MapStyle>(MapFinishedRendering);


            // The timer is static and created in every constructor; the previous one is stopped.
            statusTimer?.Stop();
            statusTimer = new Timer(5000);
            statusTimer.Start();
            // The handler recomputes the status shield every 5000 ms. System.Timers.Timer raises
            // Elapsed on a thread-pool thread here because no SynchronizingObject is set.
            statusTimer.Elapsed += StatusTimer_Elapsed;

            // Orientation changes pass the new screen width to UpdateViewGridColumnSize so the
            // tablet split is recomputed.
            SharedApp.EventAggregator.GetEvent<AppOrientationChangedEvent>().Subscribe(UpdateViewGridColumnSize);
            // The subscription token is kept so Destroy can unsubscribe from check-ins; until then
            // every check-in event feeds UpdateInstructionsListView.
            checkinSubscription = SharedApp.EventAggregator.GetEvent<DriverInstructionCheckinEvent>().Subscribe(UpdateInstructionsListView);
        }

        /// <summary>
        /// Runs once the map style has loaded, so location updates are only hooked after that
        /// point. The handler is removed before it is added, so a second style load does not attach
        /// it twice.
        /// </summary>
        private async void MapFinishedRendering(MapStyle mapStyle)
        {
            CrossGeolocator.Current.PositionChanged -= UserLocationChanged;
            CrossGeolocator.Current.PositionChanged += UserLocationChanged; ;
            // The last known position is pushed through the same handler at once, so the user
            // location shows before the first PositionChanged event. With no cached position,
            // nothing is drawn until a position arrives.
            var lastKnownPosition = await GeoLocatorHelper.GetLastKnownLocationAsync();
            if (lastKnownPosition != null)
            {
                UserLocationChanged(null, new PositionEventArgs(lastKnownPosition));
            }
            SharedApp.IsMapInitialized = true;
        }

        /// <summary>
        /// A page left for good no longer follows the position or the check-ins.
        /// </summary>
        public override void Destroy()
        {
            SharedApp.EventAggregator.GetEvent<DriverInstructionCheckinEvent>().Unsubscribe(checkinSubscription);
            CrossGeolocator.Current.PositionChanged -= UserLocationChanged;
        }

        /// <summary>
        /// Works as an accordion. Tapping an expanded group collapses it; tapping a collapsed one
        /// collapses every other group and expands it, so at most one group is expanded. The
        /// selected instruction's flag is cleared in both cases, while SelectedInstruction itself
        /// keeps its value.
        /// </summary>
        public void ExpandExpandableInstructions(ExpandableDriverInstruction ex)
        {
            if (SelectedInstruction != null)
                SelectedInstruction.IsSelected = false;
            if (ex.ExpandableIsSelected)
            {
                ex.ExpandableIsSelected = false;
                return;
            }
            foreach (var item in ExpandableDriverInstructions.Where(e => e.ExpandableIsSelected))
            {
                item.ExpandableIsSelected = false;
            }

            ex.ExpandableIsSelected = true;
        }
        /// <summary>
        /// Has three outcomes. A running polling job with a recent position shows a plain status. A
        /// stopped job offers to resume the jobs. A running job without a recent position offers to
        /// restart location.
        /// </summary>
        private async void ShowErrors()
        {
            if (JobHelper.IsJobRunning("DriverInstructionJob") && GeoLocatorHelper.HasReportedPositionRecently)
            {
                await PageDialogService.DisplayAlertAsync(LocalizationHelper.GetLocalizedString("Status"), LocalizationHelper.GetLocalizedString("InstructionsGetLabel") + " " + LocalizationHelper.GetLocalizedString("Active") + ", " + LocalizationHelper.GetLocalizedString("ReportedPositionAt") + " " + GeoLocatorHelper.LastReportedPositionAtLabel, LocalizationHelper.GetLocalizedString("Ok"));
            }
            else if (!JobHelper.IsJobRunning("DriverInstructionJob"))
            {
                var answer = await PageDialogService.DisplayAlertAsync(LocalizationHelper.GetLocalizedString("Status"), LocalizationHelper.GetLocalizedString("InstructionsGetLabel") + " " + LocalizationHelper.GetLocalizedString("NotActive") + ", " + LocalizationHelper.GetLocalizedString("RestartInstructionService"), LocalizationHelper.GetLocalizedString("Ok"), LocalizationHelper.GetLocalizedString("Cancel"));
                if (answer)
                {
                    // This resumes every job, not only the instruction job.
                    JobHelper.ResumeAllJobs();
                }
            }
            else if (!GeoLocatorHelper.HasReportedPositionRecently)
            {
                var answer = await PageDialogService.DisplayAlertAsync(LocalizationHelper.GetLocalizedString("Status"), LocalizationHelper.GetLocalizedString("NoPositionIsReportedYet") + ", " + LocalizationHelper.GetLocalizedString("RestartPositionService"), LocalizationHelper.GetLocalizedString("Ok"), LocalizationHelper.GetLocalizedString("Cancel"));
                if (answer)
                {
                    // If permission is already granted, or the request is refused, or listening
                    // fails to start, control falls through to ReportPosition, which starts
                    // listening only when reporting is not running. Only a fresh grant followed by
                    // successful listening also starts the check-in reporting service.
                    bool isPermissionGranted = await CrossPermissions.Current.CheckPermissionStatusAsync<LocationPermission>() == PermissionStatus.Granted;
                    if (!isPermissionGranted)
                    {
                        if (await CrossPermissions.Current.RequestPermissionAsync<LocationPermission>() == PermissionStatus.Granted)
                        {
                            if (await GeoLocatorHelper.StartLocationListeningAsync())
                            {
                                GeoLocatorHelper.StartReportPositionCheckinService();
                                return;
                            }
                        }
                    }
                    await ReportPosition();
                }
            }
        }
        #region ErrorShield
        /// <summary>
        /// Visibility flags for the status shield, set by StatusTimer_Elapsed; after each tick
        /// exactly one of OK and warning is true.
        /// </summary>
        public bool IsErrorShield_OkVisible { get; set; } = false;
        public bool IsErrorShield_WarningVisible { get; set; } = false;
        public bool IsErrorShield_ErrorVisible { get; set; } = false;

        /// <summary>
        /// The shield shows OK only when the last instruction check-in is younger than twice
        /// UpdateDriverInstructionsTime and a position was reported recently; otherwise it shows
        /// the warning. For example, with a 30 s interval a check-in 45 s ago is OK and one 70 s
        /// ago gives the warning.
        /// </summary>
        private void StatusTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            var diffLastCheckin = DateTime.UtcNow - NorviriaCheckInService.CheckinLastRunDriverInstruction;
            if (diffLastCheckin < NorviriaCheckInService.UpdateDriverInstructionsTime + NorviriaCheckInService.UpdateDriverInstructionsTime && GeoLocatorHelper.HasReportedPositionRecently)
            {
                IsErrorShield_OkVisible = true;
                IsErrorShield_WarningVisible = false;
                IsErrorShield_ErrorVisible = false;
            }
            else
            {
                IsErrorShield_OkVisible = false;
                IsErrorShield_WarningVisible = true;
                IsErrorShield_ErrorVisible = false;
            }
            // The three flags are plain auto-properties, so their change notifications are raised
            // by hand after each tick.
            RaisePropertyChanged(nameof(IsErrorShield_OkVisible));
            RaisePropertyChanged(nameof(IsErrorShield_WarningVisible));
            RaisePropertyChanged(nameof(IsErrorShield_ErrorVisible));
        }



        /// <summary>
        /// Goes through the app-wide ToastMessageEvent rather than a dialog. AutoHideMessage is
        /// false, so the toast is not marked for automatic hiding.
        /// </summary>
        private void ShowMessageToDriver(string messageToDriver)
        {
            var model = new ErrorModel
            {
                DisplayError = messageToDriver,
                AutoHideMessage = false
            };
            SharedApp.EventAggregator.GetEvent<ToastMessageEvent>().Publish(model);
        }
        #endregion
        /// <summary>
        /// While tracking is on, each camera change that reaches this handler re-centres on the
        /// last known position through TrackMyPosition(true), which also re-raises
        /// IsTrackingPosition.
        /// </summary>
        private void RegionDidChange(object cameraPosition)
        {
            if (MapViewModel.TrackMyLocation)
            {
                TrackMyPosition(MapViewModel.TrackMyLocation);
            }
        }
        /// <summary>
        /// Uses SelectedInstruction rather than a command parameter, so it acts on whichever
        /// instruction SelectInstruction last selected.
        /// </summary>
        private void CallPassenger()
        {
            SharedApp.NativePlatformService.CallCompany(SelectedInstruction.PassengerPhoneNumber);
        }
        /// <summary>
        /// Navigation is requested only by publishing the address coordinates as
        /// NavigateToPositionEvent; nothing here waits for a result.
        /// </summary>
        private void NavigateToAddress(Address address)
        {
            var position = new SharedForms.Controls.Position(address.Latitude, address.Longitude);
            SharedApp.EventAggregator.GetEvent<NavigateToPositionEvent>().Publish(position);
        }

        public string AppVersionLabel => $"{LocalizationHelper.GetLocalizedString("Label_Version")} {SharedApp.AppVersion}";

        /// <summary>
        /// Each dashboard instance owns its map view model, created with the user location shown.
        /// Every route, pin and camera change in this class goes through it.
        /// </summary>
        public MapViewModel MapViewModel { get; } = new MapViewModel
        {
            ShowUserLocation = true
        };

        /// <summary>
        /// Binding-friendly view of MapViewModel.TrackMyLocation. Setting it goes through
        /// TrackMyPosition, which raises the change notification, so no backing field is needed.
        /// </summary>
        public bool IsTrackingPosition
        {
            get => MapViewModel.TrackMyLocation;
            set => TrackMyPosition(value);
        }
        /// <summary>
        /// Shows the history tab and hides the instruction tab, and does nothing if history is
        /// already shown. ToggleInstructionListViewVisibility is its mirror, so the two tabs are
        /// switched as a pair.
        /// </summary>
        public void ToggleInstructionHistoryListViewVisibility()
        {
            if (IsInstructionHistoryVisible)
            {
                return;
            }
            IsInstructionHistoryVisible = true;
            RaisePropertyChanged(nameof(IsInstructionHistoryVisible));
            SetInstructionsVisibility(false);
        }
        public void ToggleInstructionListViewVisibility()
        {
            if (IsInstructionsVisible)
            {
                return;
            }
            SetInstructionsVisibility(true);
            IsInstructionHistoryVisible = false;
            RaisePropertyChanged(nameof(IsInstructionHistoryVisible));
        }


        public IPushService PushService { get; }

        /// <summary>
        /// Registers for push when no token is stored yet; otherwise it sends the stored token to
        /// the accounts service. Any exception is reported to App Center Crashes and swallowed, so
        /// OnNavigatedTo continues.
        /// </summary>
        public async Task InitializeRegisterForPush()
        {
            try
            {
                var pushToken = await SharedApp.StorageService.GetStoredValueAsStringAsync("PushToken");

                if (pushToken == null)
                {
                    PushService.RegisterForPushService();
                    return;
                }
                await SharedApp.AccountsService.UpdatePushToken(pushToken);
            }
            catch (Exception ex)
            {
                Crashes.TrackError(ex);
            }
        }

        /// <summary>
        /// Turning tracking on also flies the camera to the last known position on the main thread;
        /// turning it off only clears the flag. The camera does not move when no position is
        /// cached.
        /// </summary>
        public void TrackMyPosition(bool track)
        {
            if (track == false)
            {
                MapViewModel.TrackMyLocation = track;
            }
            else
            {
                MapViewModel.TrackMyLocation = track;
                Device.BeginInvokeOnMainThread(async () =>
                {
                    var lastKnownPosition = await GeoLocatorHelper.GetLastKnownLocationAsync();
                    if (lastKnownPosition != null)
                    {
                        MapViewModel.AnimateCameraToPoint(new LatLng(lastKnownPosition.Latitude, lastKnownPosition.Longitude), 0.0028);
                    }
                });
            }
            RaisePropertyChanged(nameof(IsTrackingPosition));
        }

        /// <summary>
        /// Cancel and no-show ask for confirmation first and then queue a single explicit event. A
        /// declined dialog queues nothing.
        /// </summary>
        private async void CancelOrder(DriverInstruction driverInstruction)
        {
            var response = await PageDialogService.DisplayAlertAsync(LocalizationHelper.GetLocalizedString("CancelOrder"), LocalizationHelper.GetLocalizedString("Order_ConfirmCancel"), LocalizationHelper.GetLocalizedString("OK"), LocalizationHelper.GetLocalizedString("Cancel"));
            if (response)
            {
                DebouncedUpdateInstructions(new ObservableCollection<DriverInstruction> { driverInstruction }, OrderEvent.OrderCanceled);
            }
        }

        private async void NoShowPassenger(DriverInstruction driverInstruction)
        {
            var response = await PageDialogService.DisplayAlertAsync(LocalizationHelper.GetLocalizedString("Label_NoShow"), LocalizationHelper.GetLocalizedString("Label_NoShowOrder"), LocalizationHelper.GetLocalizedString("OK"), LocalizationHelper.GetLocalizedString("Cancel"));
            if (response)
            {
                DebouncedUpdateInstructions(new ObservableCollection<DriverInstruction> { driverInstruction }, OrderEvent.PassengerNoshow);
            }
        }

        /// <summary>
        /// Dropoff and pickup are queued at once, without a dialog; the update is sent when the
        /// four-second debounce window closes.
        /// </summary>
        private void DropoffPassenger(DriverInstruction driverInstruction)
        {
            DebouncedUpdateInstructions(new ObservableCollection<DriverInstruction> { driverInstruction }, OrderEvent.PassengerDropoff);
        }

        /// <summary>
        /// Queues every instruction of the group with no explicit event, so each one gets
        /// PassengerDropoff or PassengerPickup from its own Action. The group is then marked as
        /// updating.
        /// </summary>
        private void FinishAllInstructions(ExpandableDriverInstruction expandableDriverInstruction)
        {
            DebouncedUpdateInstructions(expandableDriverInstruction.DriverInstructions);
            expandableDriverInstruction.IsUpdatingExpandable = true;
        }

        /// <summary>
        /// Withdraws every queued update for the group's orders before they are sent, and clears
        /// the group's updating mark.
        /// </summary>
        private void RemoveAllUpdatesFromList(ExpandableDriverInstruction expandableDriverInstruction)
        {
            DebouncedUpdateInstructions(expandableDriverInstruction.DriverInstructions, null, true);
            expandableDriverInstruction.IsUpdatingExpandable = false;
        }

        private void PickupPassenger(DriverInstruction driverInstruction)
        {
            DebouncedUpdateInstructions(new ObservableCollection<DriverInstruction> { driverInstruction }, OrderEvent.PassengerPickup);
        }

        /// <summary>
        /// Withdraws a single instruction's queued update. Removal is by OrderId, so every queued
        /// event for that order is withdrawn.
        /// </summary>
        private void RemoveUpdateFromList(DriverInstruction driverInstruction)
        {
            DebouncedUpdateInstructions(new ObservableCollection<DriverInstruction> { driverInstruction }, null, true);
        }

        /// <summary>
        /// Pending (OrderId, event) pairs not yet sent. Add and RemoveAll change the list in place
        /// without notification; only UpdateOrder replaces it through the setter.
        /// </summary>
        private List<(string Id, OrderEvent action)> orderUpdates = new List<(string, OrderEvent)>();
        private List<(string Id, OrderEvent action)> OrderUpdates
        {
            get => orderUpdates;
            set => SetProperty(ref orderUpdates, value);
        }

        /// <summary>
        /// Token source for the current debounce delay. Each call to DebouncedUpdateInstructions
        /// swaps in a new one and cancels the old one.
        /// </summary>
        CancellationTokenSource _throttleCts = new CancellationTokenSource();

        /// <summary>
        /// Sends the queued updates on the main thread. Commands are disabled and
        /// IsUpdatingInstructions is set for the whole run, which makes UpdateInstructionsListView
        /// ignore polled updates that would otherwise redraw the list mid-send.
        /// </summary>
        private void UpdateOrder()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                var shouldReset = false;
                CanExecuteCommand = false;
                IsUpdatingInstructions = true;
                foreach (var update in OrderUpdates)
                {
                    // Updates go one at a time in queue order, each stamped with the current UTC
                    // time. Each OrderId string must parse as a GUID.
                    await NorviRiaDispatchService.UpdateOrderAsync(Guid.Parse(update.Id), DateTime.UtcNow, update.action);
                    shouldReset = true;
                }

                // The queue is cleared and the list refreshed only when something was sent. An
                // empty queue, as after withdrawing all updates, just switches the flags back. The
                // refresh is wrapped in Utilities.MinimumTimeToComplete with one second.
                if (shouldReset)
                {
                    OrderUpdates = new List<(string Id, OrderEvent action)>();
                    await Utilities.MinimumTimeToComplete(DriverUpdatedInstructionsAsync(), TimeSpan.FromSeconds(1));
                }
                CanExecuteCommand = true;
                IsUpdatingInstructions = false;
            });

        }

        /// <summary>
        /// Queues or withdraws driver actions and restarts a four-second quiet period; UpdateOrder
        /// runs only after four seconds with no further call. For example, a pickup tapped at 0 s
        /// and a dropoff at 3 s cancel the first delay, so both updates are sent together at about
        /// 7 s.
        /// </summary>
        private async void DebouncedUpdateInstructions(ObservableCollection<DriverInstruction> instructions, OrderEvent? orderEvent = null, bool removeFromList = false)
        {
            if (removeFromList)
            {
                foreach (var instruction in instructions)
                {
                    instruction.IsUpdatingInstruction = false;
                    // Removal is by OrderId only, so withdrawing an instruction also withdraws any
                    // other queued event for the same order.
                    OrderUpdates.RemoveAll(u => u.Id == instruction.OrderId);
                }
                // When nothing is left to send, every group's updating mark is cleared, including
                // groups that were not passed in.
                if (OrderUpdates.Count == 0)
                {
                    foreach (var expandableInstructions in ExpandableDriverInstructions.Where(e => e.IsUpdatingExpandable))
                    {
                        expandableInstructions.IsUpdatingExpandable = false;
                    }
                }
            }
            else
            {
                foreach (var instruction in instructions)
                {
                    instruction.IsUpdatingInstruction = true;
                    // Without an explicit event, the action decides: DropPassengerOff becomes
                    // PassengerDropoff and any other action becomes PassengerPickup.
                    var instructionEvent = orderEvent ?? (instruction.Action == DriverAction.DropPassengerOff ? OrderEvent.PassengerDropoff : OrderEvent.PassengerPickup);
                    OrderUpdates.Add((instruction.OrderId, instructionEvent));
                }
            }

            try
            {
                // Interlocked.Exchange installs the new source before the old one is cancelled, so
                // a cancelled delay never reaches UpdateOrder. The cancelled continuation makes
                // the await throw, and the empty catch absorbs that. Withdrawals restart the
                // window as well.
                Interlocked.Exchange(ref _throttleCts, new CancellationTokenSource()).Cancel();
                // OnlyOnRanToCompletion lets UpdateOrder run only after an uncancelled delay, on
                // the synchronization context captured at the call.
                await Task.Delay(TimeSpan.FromMilliseconds(4000), _throttleCts.Token) // Time window from after last input within which OrderUpdates will be called
                .ContinueWith(task => {UpdateOrder();},
                              CancellationToken.None,
                              TaskContinuationOptions.OnlyOnRanToCompletion,
                              TaskScheduler.FromCurrentSynchronizationContext());
                              
            }
            catch
            {
                // Ok
            }

        }
        /// <summary>
        /// Command entry point. The async void wrapper lets the bound command await
        /// SelectInstruction, which the check-in path also awaits with isReselected.
        /// </summary>
        private async void SelectInstructionFromCommand(DriverInstruction driverInstruction)
        {
           await SelectInstruction(driverInstruction);
        }
        /// <summary>
        /// Tapping the selected instruction deselects it; a reselection keeps it selected. Otherwise
        /// any other selection is cleared, and the route from the last known position is drawn and
        /// the stop is pinned. Unless isReselected is set, tracking is stopped and the camera moves
        /// to the stop.
        /// </summary>
        private async Task SelectInstruction(DriverInstruction driverInstruction, bool isReselected = false)
        {
            if (driverInstruction != null)
            {
                if (driverInstruction.IsSelected && !isReselected)
                {
                    driverInstruction.IsSelected = false;
                    return;
                }
                // Selection is cleared in every group, so only one instruction is selected at a
                // time.
                foreach (var item in ExpandableDriverInstructions)
                {
                    foreach (var instruction in item.DriverInstructions)
                    {
                        if (instruction.IsSelected)
                        {
                            instruction.IsSelected = false;
                        }
                    }
                }
                driverInstruction.IsSelected = true;

                SelectedInstruction = driverInstruction;

                // The route and pin are drawn only when a position is cached; without one, the
                // selection and the camera move still happen.
                var lastlocation = await GeoLocatorHelper.GetLastKnownLocationAsync();
                if (lastlocation != null)
                {
                    var route = await NorviRiaDispatchService.GetDriverRouteForStep(lastlocation.Latitude, lastlocation.Longitude, driverInstruction.Address.Latitude, driverInstruction.Address.Longitude);

                    // An empty or missing polyline leaves the old route, the pins and the duration
                    // label in place.
                    if (!string.IsNullOrEmpty(route?.Polyline))
                    {
                        MapViewModel.RemoveAllDriverRouteLayersAndSourcesFromMap();
                        MapViewModel.RemoveAllPickupDropoffLayersAndSourcesFromMap();
                        var pos = SharedApp.MapboxService.DecodePolylineString(route.Polyline).ToList();
                        MapViewModel.AddPolylineLayerToMap($"driverRoute-{Guid.NewGuid()}-layer", $"driverRoute-{Guid.NewGuid()}-source", "#0000FF", 3, pos.Select(x => new GeoJSON.Net.Geometry.Position(x.Lat, x.Long)).ToList(), "road-label");
                        // Minutes round up. A route of 4 min 10 s gives 4.17 minutes, shown as 5
                        // followed by the localized minutes label.
                        EstimatedDurationToNextInstructionStep = $"{(int)Math.Ceiling(route.Duration.TotalMinutes)} {LocalizationHelper.GetLocalizedString("Format_Minutes")}";
                    }

                    // Only the selected stop's pin is added here; the other pins were removed
                    // above, but only when a new route was drawn.
                    if (driverInstruction.Action == DriverAction.PickPassengerUp)
                        MapViewModel.AddPointLayerToMap($"pickup-{driverInstruction.Id}-layer", $"pickup-{driverInstruction.Id}-source", "pickup-icon", "PickupPin.png", new LatLng(driverInstruction.Address.Latitude, driverInstruction.Address.Longitude));
                    else if (driverInstruction.Action == DriverAction.DropPassengerOff)
                        MapViewModel.AddPointLayerToMap($"dropoff-{driverInstruction.Id}-layer", $"dropoff-{driverInstruction.Id}-source", "dropoff-icon", "dropoffPin.png", new LatLng(driverInstruction.Address.Latitude, driverInstruction.Address.Longitude));
                }

                if (isReselected) { return; }

                TrackMyPosition(false);
                MapViewModel.AnimateCameraToPoint(new LatLng(driverInstruction.Address.Latitude, driverInstruction.Address.Longitude), 0.0028);
            }
        }

        private DriverInstruction selectedInstruction;
        public DriverInstruction SelectedInstruction
        {
            get => selectedInstruction;
            set => SetProperty(ref selectedInstruction, value);
        }

        /// <summary>
        /// Falls back to the bundled placeholder when the user, the profile or the picture URL is
        /// missing.
        /// </summary>
        public string AvatarImage => SharedApp.User?.Profile?.ProfilePictureUrl?.ToString() ?? "MenuPlaceholder.png";


        /// <summary>
        /// Empty until a route is drawn, and reset to empty when an update arrives with no
        /// instruction groups.
        /// </summary>
        private string estimatedDurationToNextInstructionStep = "";
        public string EstimatedDurationToNextInstructionStep
        {
            get => estimatedDurationToNextInstructionStep;
            set => SetProperty(ref estimatedDurationToNextInstructionStep, value);
        }

        /// <summary>
        /// The three column widths are always set together by UpdateViewGridColumnSize.
        /// </summary>
        private GridLength driverInstructionColumnWidth;
        public GridLength DriverInstructionColumnWidth
        {
            get => driverInstructionColumnWidth;
            set => SetProperty(ref driverInstructionColumnWidth, value);
        }
        /// <summary>
        /// Flat list for the history tab, in which each group's address row is followed by its
        /// instruction rows; it is built by UpdateDriverInstructionHistoryAsync.
        /// </summary>
        private ObservableCollection<DriverInstruction> driverInstructionHistory;
        public ObservableCollection<DriverInstruction> DriverInstructionHistory
        {
            get => driverInstructionHistory;
            set => SetProperty(ref driverInstructionHistory, value);
        }


        private GridLength mapSectionColumnWidth;
        public GridLength MapSectionColumnWidth
        {
            get => mapSectionColumnWidth;
            set => SetProperty(ref mapSectionColumnWidth, value);
        }

        private GridLength separatorColumnWidth;
        public GridLength SeparatorColumnWidth
        {
            get => separatorColumnWidth;
            set => SetProperty(ref separatorColumnWidth, value);
        }

        /// <summary>
        /// Stores the chosen display name as a resource name and closes the sound popup without
        /// awaiting it.
        /// </summary>
        public void SelectInstructionsSound(string sound)
        {
            InstructionSound = GetRealSoundString(sound);
            PopupNavigation.Instance.PopAsync(true);
        }

        /// <summary>
        /// Holds the full manifest resource name in Preferences, defaulting to BellChime1. The
        /// setter takes the short name and wraps it: Bell chime 2 maps to BellChime2 and is stored
        /// as selvino.Resources.InstructionSounds.BellChime2.wav. PlaySound reads the getter
        /// directly.
        /// </summary>
        public string InstructionSound
        {
            get => Preferences.Get("InstructionSound", "selvino.Resources.InstructionSounds.BellChime1.wav");
            set
            {
                Preferences.Set("InstructionSound", "selvino.Resources.InstructionSounds." + value + ".wav");
                RaisePropertyChanged(nameof(InstructionSound));
            }
        }

        public DelegateCommand MenuCommand { get; }
        public DelegateCommand<DriverInstruction> SelectInstructionCommand { get; }
        public DelegateCommand GoOffDutyCommand { get; }
        public DelegateCommand GoOnOffBreakCommand { get; }
        public DelegateCommand ShowOptionsCommand { get; }

        public DelegateCommand ShowSoundOptionsCommand { get; }
        public DelegateCommand<string> SelectSoundCommand { get; }
        public DelegateCommand<string> TestSoundCommand { get; }


        public DelegateCommand<DriverInstruction> RemoveUpdateFromListCommand { get; }
        public DelegateCommand<ExpandableDriverInstruction> RemoveAllUpdatesFromListCommand { get; }
        public DelegateCommand<DriverInstruction> PickupPassengerCommand { get; }
        public DelegateCommand<DriverInstruction> DropoffPassengerCommand { get; }
        public DelegateCommand<ExpandableDriverInstruction> FinishAllInstructionsCommand { get; }
        public DelegateCommand<DriverInstruction> CancelOrderCommand { get; }
        public DelegateCommand<DriverInstruction> NoShowPassengerCommand { get; }

        public DelegateCommand<bool> TrackMyPositionCommand { get; }
        public DelegateCommand CallPassengerCommand { get; }
        public DelegateCommand<object> RegionChangedCommand { get; }
        public DelegateCommand<Address> NavigateToAddressCommand { get; }
        public DelegateCommand ToggleInstructionListViewVisibilityCommand { get; }
        public DelegateCommand ToggleInstructionHistoryListViewVisibilityCommand { get; }
        public DelegateCommand<string> ShowMessageToDriverCommand { get; }

        public DelegateCommand ShowErrorCommand { get; }
        public DelegateCommand<ExpandableDriverInstruction> ExpandExpandableInstructionsCommand { get; }
        public DelegateCommand<MapStyle> DidFinishLoadingStyleCommand { get; }


        private string selectedCar;
        public string SelectedCar
        {
            get => selectedCar;
            set => SetProperty(ref selectedCar, value);

        }

        private string selectedService;
        public string SelectedService
        {
            get => selectedService;
            set => SetProperty(ref selectedService, value);

        }

        /// <summary>
        /// Set to true while an off-duty request is pending on the server and back to false once on
        /// duty; see SetDriverStatusesAsync.
        /// </summary>
        public bool OffDutyEvent
        {
            get => offDutyEvent;
            set => SetProperty(ref offDutyEvent, value);
        }
        /// <summary>
        /// Blocks a second cancelled-order alert while one is already open.
        /// </summary>
        private bool ShowingUserHasCancelledOrderMessage { get; set; } = false;

        /// <summary>
        /// CurrentStatus and RequestedStatus mirror SharedApp.CurrentDriverStatuses after status
        /// changes. CheckDriverRequestedStatus reads RequestedStatus to apply a pending break or
        /// off duty.
        /// </summary>
        public DriverStatus CurrentStatus
        {
            get => currentStatus;
            set => SetProperty(ref currentStatus, value);
        }

        public DriverStatus RequestedStatus
        {
            get => requestedStatus;
            set => SetProperty(ref requestedStatus, value);
        }

        private bool isHasNoInstructionsVisible;
        public bool IsHasNoInstructionsVisible
        {
            get => isHasNoInstructionsVisible;
            set => SetProperty(ref isHasNoInstructionsVisible, value);
        }

        public bool isHasNoInstructionsHistoryVisible;
        public bool IsHasNoInstructionsHistoryVisible
        {
            get => isHasNoInstructionsHistoryVisible;
            set => SetProperty(ref isHasNoInstructionsHistoryVisible, value);
        }

        private bool isInstructionsVisible;
        public bool IsInstructionsVisible
        {
            get => isInstructionsVisible;
            set => SetProperty(ref isInstructionsVisible, value);
        }
        /// <summary>
        /// Sets the instruction tab flag and recomputes the empty-state flag from the group count,
        /// so the empty message shows exactly when there are no groups.
        /// </summary>
        public void SetInstructionsVisibility(bool isInstructionVisible)
        {
            IsInstructionsVisible = isInstructionVisible;
            IsHasNoInstructionsVisible = ExpandableDriverInstructions.Count == 0;
            RaisePropertyChanged(nameof(IsInstructionsVisible));
            RaisePropertyChanged(nameof(IsHasNoInstructionsVisible));
        }

        private bool isInstructionHistoryVisible;
        public bool IsInstructionHistoryVisible
        {
            get => isInstructionHistoryVisible;
            set => SetProperty(ref isInstructionHistoryVisible, value);
        }

        /// <summary>
        /// Flat list of the instructions last merged. Each new update is compared against it to
        /// find changes, delays, new bookings and cancellations.
        /// </summary>
        private List<DriverInstruction> activeDriverInstructions = new List<DriverInstruction>();
        public List<DriverInstruction> ActiveDriverInstructions
        {
            get => activeDriverInstructions;
            set => SetProperty(ref activeDriverInstructions, value);
        }

        /// <summary>
        /// Static, so every dashboard instance and the status timer read the same last check-in
        /// time and interval.
        /// </summary>
        public static NorviriaCheckInService NorviriaCheckInService { get; } = new NorviriaCheckInService();

        /// <summary>
        /// Static, so a new dashboard stops the previous instance's timer before starting its own.
        /// </summary>
        static Timer statusTimer;

        /// <summary>
        /// Display names for the sound picker. Each must match a case in GetRealSoundString
        /// exactly, spelling included, or it maps to an empty name.
        /// </summary>
        public List<string> AllSoundOptions { get => new List<string> { "Bell chime 1", "Bell chime 2", "Bell chime 3", "Bright ping", "Glassy plucked", "Glassy short", "Metal chime", "Notifiy exclamation", "Notify organic", "Phone notification", "Ring" }; }


        public bool offDutyEvent = false;

        public DriverStatus currentStatus;
        public DriverStatus requestedStatus;

        /// <summary>
        /// Serializes UpdateInstructionsListView, which is async void and is entered both from
        /// check-in events and from DriverUpdatedInstructionsAsync.
        /// </summary>
        private readonly SemaphoreSlim updatingSemaphore = new SemaphoreSlim(1, 1);
        private readonly Prism.Events.SubscriptionToken checkinSubscription;

        /// <summary>
        /// Startup sequence. Without internet, only NoConnectionToServiceEvent is published. A
        /// missing profile sends the user to MainPage and a missing service to
        /// DriverSelectServicePage, both before any status change. Otherwise the vehicle is put on
        /// duty, push is registered, the labels and the instruction tab are set, and the polling
        /// job and location reporting start.
        /// </summary>
        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);
            if (!SharedApp.DoIHaveInternet())
            {
                SharedApp.EventAggregator.GetEvent<NoConnectionToServiceEvent>().Publish();
                return;
            }
            IsLoading = true;
            var user = await SharedApp.AccountsService.GetDriverProfile();
            if (user == null)
            {
                await NavigationService.NavigateAsync("PrismNavigationPage/MainPage", null, true, false);
                return;
            }

            var selectedService = await NorviRiaDispatchService.GetCurrentServiceForDriverAsync();

            if (selectedService == null)
            {
                await NavigationService.NavigateAsync("PrismNavigationPage/DriverSelectServicePage", null, true, false);
                return;
            }

            var newDriverStatuses = await NorviRiaDispatchService.UpdateVehicleStatusAsync(DriverStatus.OnDuty);
            if (newDriverStatuses != null)
            {
                // The returned current status is passed as the expected one. So OnDuty or OnBreak
                // resumes the jobs, OffDuty leaves for service selection, and any other status
                // shows the pending-request alert.
                await SetDriverStatusesAsync(newDriverStatuses, newDriverStatuses.CurrentStatus);
            }

            await InitializeRegisterForPush();

            SelectedCar = $"{selectedService.Vehicle.MakeAndModel} ({selectedService.Vehicle.RegistrationNumber})";
            SelectedService = selectedService.Service.Name ?? "";

            IsInstructionHistoryVisible = false;
            RaisePropertyChanged(nameof(IsInstructionHistoryVisible));
            SetInstructionsVisibility(true);


            // The polling job calls the check-in service's UpdateDriverInstructionsCheckin every
            // UpdateDriverInstructionsTime. ShowErrors checks this job by the same name.
            JobHelper.CreateNewJob(new JobHelper.Job { Name = "DriverInstructionJob", Action = NorviriaCheckInService.UpdateDriverInstructionsCheckin, Interval = NorviriaCheckInService.UpdateDriverInstructionsTime });

            // History is fetched on a thread-pool task that is not awaited, so startup continues
            // without waiting for it.
            _ = Task.Run(() => UpdateDriverInstructionHistoryAsync());

            // Column sizes start from the main page's current width, truncated to int; later
            // orientation events update them.
            UpdateViewGridColumnSize((int)Application.Current.MainPage.Width);

            if (await GeoLocatorHelper.StartLocationListeningAsync())
            {
                GeoLocatorHelper.StartReportPositionCheckinService();
            }

            IsLoading = false;
        }

        /// <summary>
        /// Shows an alert for the first previously active order missing from the new list, unless
        /// such an alert is already open.
        /// </summary>
        public async Task CheckIfOrdersHasBeenCancelled(List<DriverInstruction> newInstructions)
        {
            var cancelledOrder = PassengerCancelledOrder(ActiveDriverInstructions, newInstructions);
            if (cancelledOrder != null && !ShowingUserHasCancelledOrderMessage)
            {
                await ShowUserHasCancelledOrderMessage(cancelledOrder);
            }
        }

        /// <summary>
        /// Refresh after the driver's own updates. The result is marked DriverUpdatedInstructions,
        /// so UpdateInstructionsListView processes it despite IsUpdatingInstructions and skips the
        /// cancelled-order check. With an empty instruction list, the tab is shown first and, if no
        /// groups remain, routes and pins are cleared.
        /// </summary>
        private async Task DriverUpdatedInstructionsAsync()
        {
            var updates = await NorviRiaDispatchService.GetDriverInstructionAsync();
            await UpdateDriverInstructionHistoryAsync();
            if (updates?.Instructions?.Count == 0)
            {
                SetInstructionsVisibility(true);
                if (ExpandableDriverInstructions.Count == 0)
                {
                    MapViewModel.RemoveAllDriverRouteLayersAndSourcesFromMap();
                    MapViewModel.RemoveAllPickupDropoffLayersAndSourcesFromMap();
                }
            }
            if (updates != null)
                updates.DriverUpdatedInstructions = true;
            UpdateInstructionsListView(updates);
        }

        //Called from check in job
        private async Task ReselectSelectedInstruction()
        {
            // Finds the selected instruction again in the rebuilt list by booking number and
            // address name, because the list items are copies made in UpdateInstructionsListView.
            // A match is reselected without moving the camera; no match clears
            // SelectedInstruction.
            if (SelectedInstruction != null)
            {
                var selectedDriverInstructions = ExpandableDriverInstructions.Select(di => di.DriverInstructions.FirstOrDefault(d => d.BookingNumber == SelectedInstruction.BookingNumber && d.Address.SuperFriendlyName == SelectedInstruction.Address.SuperFriendlyName));
                var reselectedDriverInstruction = selectedDriverInstructions.FirstOrDefault(d => d != null);
                if (reselectedDriverInstruction != null)
                {
                    await SelectInstruction(reselectedDriverInstruction, true);
                }
                else
                {
                    SelectedInstruction = null;
                }
            }
        }

        /// <summary>
        /// Returns the first old instruction whose OrderId is absent from the new list, or null.
        /// For example, old orders A, B, C and new orders A, C return B; only one order is reported
        /// per update even if several vanish.
        /// </summary>
        private DriverInstruction PassengerCancelledOrder(List<DriverInstruction> oldInstructions, List<DriverInstruction> newInstructions)
        {
            var newInstructionsSet = new HashSet<string>();
            foreach (var newInstruction in newInstructions)
            {
                newInstructionsSet.Add(newInstruction.OrderId);
            }

            foreach (var oldInstruction in oldInstructions)
            {
                if (!newInstructionsSet.Contains(oldInstruction.OrderId))
                {
                    return oldInstruction;
                }
            }

            return null;
        }

        private bool isUpdatingInstructions;
        public bool IsUpdatingInstructions
        {
            get => isUpdatingInstructions;
            set => SetProperty(ref isUpdatingInstructions, value);
        }
        //Driver instruction check in job calls this method
        private async void UpdateInstructionsListView(DriverInstructionWithPolylines updates)
        {
            // Null updates are ignored, and so are polled updates while UpdateOrder is sending.
            // Refreshes the driver triggered still pass because DriverUpdatedInstructions is set.
            if (updates == null || (IsUpdatingInstructions && !updates.DriverUpdatedInstructions)) { return; }
            await updatingSemaphore.WaitAsync();
            try
            {
                if (updates.Instructions.Count == 0)
                {
                    EstimatedDurationToNextInstructionStep = "";
                }
                var allNewInstructions = new List<DriverInstruction>();
                // Each instruction takes its group's Delay, and the groups are flattened for
                // comparison with ActiveDriverInstructions.
                foreach (var group in updates.Instructions)
                {
                    foreach (var inst in group.Instructions)
                    {
                        inst.Delay = group.Delay;
                    }
                    allNewInstructions.AddRange(group.Instructions);
                }

                // ActiveDriverInstructions is replaced by a copy of the previous list before the
                // comparisons below.
                ActiveDriverInstructions = new List<DriverInstruction>(activeDriverInstructions);
                // Cancellation detection runs only for polled updates that changed the list. The
                // driver's own confirmations also remove instructions and must not pop the
                // cancelled-by-passenger alert.
                if (!updates.DriverUpdatedInstructions && DriverInstructionsHasChanges(ActiveDriverInstructions, allNewInstructions))
                {
                    await CheckIfOrdersHasBeenCancelled(allNewInstructions);
                }
                // A rebuild happens when there was no previous list or when order IDs or actions
                // differ position by position. Otherwise, only a delay that grew by more than 10
                // seconds leads to an in-place delay update.
                var isPassInstructionsDifferent = ActiveDriverInstructions.Count == 0 || DriverInstructionsHasChanges(ActiveDriverInstructions, allNewInstructions);
                var hasDelayOnCurrentInstructions = CheckPickUpDropOffTime(ActiveDriverInstructions, allNewInstructions, 10);
                if (isPassInstructionsDifferent)
                {
                    // Shown instructions absent from the new list are removed first, together with
                    // their pins.
                    RemoveOldInstructions(allNewInstructions);
                    if (allNewInstructions.Count == 0)
                    {
                        ActiveDriverInstructions = new List<DriverInstruction>();
                    }

                    foreach (var instructionGroup in updates.Instructions)
                    {
                        // Only instructions whose OrderId and Action are not yet shown are added.
                        // Each server group with any such instruction gets a new group appended at
                        // the end, while instructions already shown stay where they are.
                        var instructionsToAdd = DriverInstructionsToBeAdded(instructionGroup.Instructions, ExpandableDriverInstructions);
                        if (instructionsToAdd.Count != 0)
                        {
                            ExpandableDriverInstructions.Add(new ExpandableDriverInstruction { Address = instructionGroup.Address, Time = instructionGroup.Time, DriverInstructionTemplate = DriverInstructionTemplate.ExpandableInstruction, IsFirstInList = false });

                            foreach (var instruction in instructionsToAdd)
                            {
                                var expandableDriverInstruction = ExpandableDriverInstructions.LastOrDefault();
                                // The list holds copies of the server objects, not the objects
                                // themselves, so later lookups here match on booking number, order
                                // ID or action.
                                expandableDriverInstruction.DriverInstructions.Add(new DriverInstruction { Action = instruction.Action, Delay = instruction.Delay, CanBeCancelled = instruction.CanBeCancelled, BookingNumber = instruction.BookingNumber, IsSelected = instruction.IsSelected, Address = instruction.Address, DriverInstructionTemplate = instruction.DriverInstructionTemplate, Id = instruction.Id, IsUpdatingInstruction = instruction.IsUpdatingInstruction, MessageToCar = instruction.MessageToCar, MinutesUtilPickup = instruction.MinutesUtilPickup, NumberOfPassengers = instruction.NumberOfPassengers, OrderId = instruction.OrderId, PassengerName = instruction.PassengerName, PassengerPhoneNumber = instruction.PassengerPhoneNumber, Status = instruction.Status, Time = instruction.Time });

                                // The group label uses its first instruction's delay in hh:mm
                                // form. For example, a 15-minute delay reads as the localized
                                // Delay label followed by 00:15; without a delay the label is
                                // empty.
                                expandableDriverInstruction.Delay = expandableDriverInstruction.HasDelay ? $"{LocalizationHelper.GetLocalizedString("Label_Delay")}: {expandableDriverInstruction.DriverInstructions.First().Delay:hh\\:mm}" : string.Empty;
                                expandableDriverInstruction.InstructionCount = expandableDriverInstruction.DriverInstructions.Count();
                            }
                        }
                    }

                    // The current first group is flagged; groups added above start unflagged.
                    if (ExpandableDriverInstructions.Count != 0)
                        ExpandableDriverInstructions.FirstOrDefault().IsFirstInList = true;

                    // A null polyline list does not take this early exit, so processing goes on to
                    // reselection and annotations.
                    if (ExpandableDriverInstructions.Count == 0)
                    {
                        if (updates.Polylines?.Count == 0)
                        {
                            MapViewModel.RemoveAllDriverRouteLayersAndSourcesFromMap();
                            IsHasNoInstructionsVisible = true;
                            // With no groups and an empty polyline list, the routes are cleared,
                            // a pending break or off duty is applied, and the method returns. In
                            // that case the reselection below is skipped.
                            await CheckDriverRequestedStatus();
                            return;
                        }
                    }

                    if (!IsInstructionHistoryVisible)
                    {
                        SetInstructionsVisibility(true);
                    }

                    // The sound plays only when a new booking number appears, not for reordering
                    // or removals.
                    if (DriverInstructionsHasNewItems(ActiveDriverInstructions, allNewInstructions))
                    {
                        PlaySound();
                    }

                    await ReselectSelectedInstruction();
                    await UpdateDriverRouteAnnotations(updates);
                    // The field is written directly, so this assignment raises no change
                    // notification.
                    activeDriverInstructions = allNewInstructions;
                }
                else if (hasDelayOnCurrentInstructions)
                {
                    // Delay-only path: shown instructions and group labels are updated in place,
                    // matched by booking number and action, without rebuilding the list or
                    // redrawing the map.
                    foreach (var item in ExpandableDriverInstructions)
                    {
                        foreach (var instruction in item.DriverInstructions)
                        {
                            var newInstruction = allNewInstructions.Find(i => i.BookingNumber == instruction.BookingNumber && i.Action == instruction.Action);
                            if (newInstruction != null)
                            {
                                instruction.Delay = newInstruction.Delay;
                            }
                        }
                        item.Delay = item.HasDelay ? $"{LocalizationHelper.GetLocalizedString("Label_Delay")}: {item.DriverInstructions.First().Delay:hh\\:mm}" : string.Empty;
                    }
                }

                // After every processed update, a pending break or off duty is applied if the list
                // has emptied.
                await CheckDriverRequestedStatus();
            }
            finally
            {
                updatingSemaphore.Release();
            }
        }

        /// <summary>
        /// A pending OnBreak or OffDuty request is sent only when no groups are left. The requested
        /// status is passed as the expected one, so a confirmed off duty leaves for service
        /// selection.
        /// </summary>
        public async Task CheckDriverRequestedStatus()
        {
            if (ExpandableDriverInstructions.Count == 0 && RequestedStatus == DriverStatus.OnBreak)
            {
                var newDriverStatuses = await NorviRiaDispatchService.UpdateVehicleStatusAsync(DriverStatus.OnBreak);
                if (newDriverStatuses != null)
                {
                    await SetDriverStatusesAsync(newDriverStatuses, DriverStatus.OnBreak);
                }
            }
            else if (ExpandableDriverInstructions.Count == 0 && RequestedStatus == DriverStatus.OffDuty)
            {
                var newDriverStatuses = await NorviRiaDispatchService.UpdateVehicleStatusAsync(DriverStatus.OffDuty);
                if (newDriverStatuses != null)
                {
                    await SetDriverStatusesAsync(newDriverStatuses, DriverStatus.OffDuty);
                }
            }
        }

        //Called from check in job
        public async Task UpdateDriverRouteAnnotations(DriverInstructionWithPolylines updates)
        {
            // An empty list with an empty polyline list just clears the routes. A null polyline
            // list keeps the current routes, while a non-empty one replaces all of them.
            if (ExpandableDriverInstructions.Count == 0)
            {
                if (updates.Polylines?.Count == 0)
                {
                    MapViewModel.RemoveAllDriverRouteLayersAndSourcesFromMap();
                    return;
                }
            }
            if (updates.Polylines?.Count > 0)
            {
                MapViewModel.RemoveAllDriverRouteLayersAndSourcesFromMap();
                foreach (var driverRoute in updates.Polylines)
                {
                    var pos = SharedApp.MapboxService.DecodePolylineString(driverRoute).ToList();
                    MapViewModel.AddPolylineLayerToMap($"driverRoute-{Guid.NewGuid()}-layer", $"driverRoute-{Guid.NewGuid()}-source", "#0000FF", 3, pos.Select(x => new GeoJSON.Net.Geometry.Position(x.Lat, x.Long)).ToList(), "road-label");
                }
            }

            // Pins are always rebuilt from every shown instruction, with separate icons for
            // pickups and dropoffs.
            MapViewModel.RemoveAllPickupDropoffLayersAndSourcesFromMap();
            foreach (var item in ExpandableDriverInstructions)
            {
                foreach (var instr in item.DriverInstructions)
                {
                    if (instr.Action == DriverAction.PickPassengerUp)
                        MapViewModel.AddPointLayerToMap($"pickup-{instr.Id}-layer", $"pickup-{instr.Id}-source", "pickup-icon", "PickupPin.png", new LatLng(instr.Address.Latitude, instr.Address.Longitude));
                    else if (instr.Action == DriverAction.DropPassengerOff)
                        MapViewModel.AddPointLayerToMap($"dropoff-{instr.Id}-layer", $"dropoff-{instr.Id}-source", "dropoff-icon", "dropoffPin.png", new LatLng(instr.Address.Latitude, instr.Address.Longitude));
                }
            }


            // The candidate comes from the first group only: its first instruction with the
            // Instruction template. If that group has none, nothing is selected, even when later
            // groups have one.
            var firstInstruction = ExpandableDriverInstructions.Select(d => d.DriverInstructions.FirstOrDefault(r => r.DriverInstructionTemplate == DriverInstructionTemplate.Instruction)).FirstOrDefault();
            if (firstInstruction != null)
            {
                // Only driver-triggered refreshes move the camera; check-in refreshes, and an
                // instruction already selected, reselect in place.
                await SelectInstruction(firstInstruction, firstInstruction.IsSelected || !updates.DriverUpdatedInstructions);
            }
        }

        /// <summary>
        /// The flag is set for as long as the alert is open, so overlapping updates do not stack
        /// alerts.
        /// </summary>
        private async Task ShowUserHasCancelledOrderMessage(DriverInstruction cancelledOrder)
        {
            ShowingUserHasCancelledOrderMessage = true;
            await PageDialogService.DisplayAlertAsync(LocalizationHelper.GetLocalizedString("Label_UserCancelledOrder"), cancelledOrder.Address.SuperFriendlyName + " : (" + cancelledOrder.BookingNumber + ")", LocalizationHelper.GetLocalizedString("OK"));
            ShowingUserHasCancelledOrderMessage = false;
        }

        private bool DriverInstructionsHasChanges(List<DriverInstruction> oldInstructs, List<DriverInstruction> newInstructs)
        {
            // Differing counts always mean a change. At equal counts, a position counts as changed
            // when its OrderId or its Action differs there.
            if (oldInstructs.Count != newInstructs.Count) return true;
            // For example, old [A pickup, B pickup] and new [B pickup, A pickup] count as changed.
            // So do the same orders with A switched from pickup to dropoff.
            for (int i = 0; i < oldInstructs.Count; i++)
            {
                if (oldInstructs[i].OrderId != newInstructs[i].OrderId
                    || oldInstructs[i].Action != newInstructs[i].Action)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True when any instruction, matched by booking number and action, has a delay more than
        /// bufferInSeconds longer than before. With a 10 s buffer, going from 05:00 to 05:08 is
        /// ignored and from 05:00 to 05:15 counts; shorter delays never count.
        /// </summary>
        private bool CheckPickUpDropOffTime(List<DriverInstruction> oldInstructs, List<DriverInstruction> newInstructs, int bufferInSeconds)
        {
            foreach (var i in oldInstructs)
            {
                var matchingNewInstruction = newInstructs.FirstOrDefault(ni => ni.BookingNumber == i.BookingNumber && ni.Action == i.Action);
                if (matchingNewInstruction != null && matchingNewInstruction.Delay != i.Delay)
                {
                    if (matchingNewInstruction.Delay > i.Delay.Add(TimeSpan.FromSeconds(bufferInSeconds)))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// True when any new instruction has a booking number absent from the old list; new actions
        /// for known bookings do not count.
        /// </summary>
        private bool DriverInstructionsHasNewItems(List<DriverInstruction> oldInstructs, List<DriverInstruction> newInstructs)
        {
            var hasNewItem = false;
            foreach (var newInstruct in newInstructs)
            {
                if (!oldInstructs.Any(q => q.BookingNumber == newInstruct.BookingNumber))
                {
                    hasNewItem = true;
                    break;
                }
            }
            return hasNewItem;
        }
        /// <summary>
        /// Collects shown instructions that are not found with == in the new list and removes their
        /// pins by coordinates. It then removes them from their groups and drops any group left
        /// empty, found again by address name and time.
        /// </summary>
        private void RemoveOldInstructions(List<DriverInstruction> newInstructions)
        {
            var removeInstructions = new List<DriverInstruction>();

            foreach (var expandableDriverInstruction in ExpandableDriverInstructions)
            {
                foreach (var instruction in expandableDriverInstruction.DriverInstructions)
                {
                    var isInNewList = newInstructions.Any(n => n == instruction);
                    if (!isInNewList)
                    {
                        removeInstructions.Add(instruction);
                    }
                }
            }
            if (removeInstructions.Count != 0)
            {
                foreach (var removeInst in removeInstructions)
                {
                    MapViewModel.RemovePickupDropoffLayersAndSourcesFromMapByLatLng(removeInst.Address.Latitude, removeInst.Address.Longitude);
                }

                foreach (var instruct in removeInstructions)
                {
                    var expandableToRemoveFrom = ExpandableDriverInstructions.Where(o => o.DriverInstructions.Contains(instruct)).FirstOrDefault();

                    expandableToRemoveFrom?.DriverInstructions.Remove(instruct);

                    if (expandableToRemoveFrom.DriverInstructions.Count == 0)
                    {
                        var o = ExpandableDriverInstructions.FirstOrDefault(e => e.Address.SuperFriendlyName == expandableToRemoveFrom.Address.SuperFriendlyName && e.Time == expandableToRemoveFrom.Time);
                        ExpandableDriverInstructions.Remove(o);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the new instructions not already shown with the same OrderId and Action, or all
        /// of them when no groups are shown. The returned instructions get the Instruction template
        /// on the server objects before they are copied into groups.
        /// </summary>
        private ObservableCollection<DriverInstruction> DriverInstructionsToBeAdded(List<DriverInstruction> newInstructions, ObservableCollection<ExpandableDriverInstruction> oldInstructions)
        {
            var oldInstructionsList = new List<DriverInstruction>();
            foreach (var ex in oldInstructions)
            {
                oldInstructionsList.AddRange(ex.DriverInstructions);
            }

            var addInstructions = new ObservableCollection<DriverInstruction>();
            foreach (var instruction in newInstructions)
            {
                if (oldInstructions.Count == 0 || !oldInstructionsList.Any(s => s.OrderId == instruction.OrderId && s.Action == instruction.Action))
                {
                    instruction.DriverInstructionTemplate = DriverInstructionTemplate.Instruction;
                    addInstructions.Add(instruction);
                }
            }

            return addInstructions;
        }


        /// <summary>
        /// Builds the flat history list: each server group adds an Address header row followed by
        /// its instructions, marked InstructionHistory. The empty-history flag is true only when
        /// there are no groups at all, because header rows count.
        /// </summary>
        private async Task UpdateDriverInstructionHistoryAsync()
        {
            var instructionGroups = await NorviRiaDispatchService.GetInstructionHistoryAsync();
            var driverInstructions = new ObservableCollection<DriverInstruction>();
            foreach (var group in instructionGroups)
            {
                driverInstructions.Add(new DriverInstruction { Address = group.Address, DriverInstructionTemplate = DriverInstructionTemplate.Address, Time = group.Time });
                foreach (var instruction in group.Instructions)
                {
                    instruction.DriverInstructionTemplate = DriverInstructionTemplate.InstructionHistory;
                    driverInstructions.Add(instruction);
                }
            }
            DriverInstructionHistory = driverInstructions;
            IsHasNoInstructionsHistoryVisible = DriverInstructionHistory.Count == 0;
            RaisePropertyChanged(nameof(IsHasNoInstructionsHistoryVisible));
            RaisePropertyChanged(nameof(DriverInstructionHistory));
        }

        /// <summary>
        /// Plays the sound named by InstructionSound through the shared CrossSimpleAudioPlayer
        /// instance, loading a fresh stream for each play.
        /// </summary>
        private void PlaySound()
        {
            Stream stream = typeof(App).GetTypeInfo().Assembly.GetManifestResourceStream(InstructionSound);

            var player = CrossSimpleAudioPlayer.Current;
            player.Load(stream);
            player.Play();

        }

        /// <summary>
        /// Previews a sound by its display name without saving the choice.
        /// </summary>
        private void TestSound(string sound)
        {
            var realSoundString = GetRealSoundString(sound);
            Stream stream = typeof(App).GetTypeInfo().Assembly.GetManifestResourceStream("selvino.Resources.InstructionSounds." + realSoundString + ".wav");
            var player = CrossSimpleAudioPlayer.Current;
            player.Load(stream);
            player.Play();
        }

        /// <summary>
        /// Maps a display name from AllSoundOptions to the resource file stem; any other input
        /// yields an empty string.
        /// </summary>
        private string GetRealSoundString(string sound)
        {
            switch (sound)
            {
                case "Bell chime 1":
                    return "BellChime1";
                case "Bell chime 2":
                    return "BellChime2";
                case "Bell chime 3":
                    return "BellChime3";
                case "Bright ping":
                    return "BrightPing";
                case "Glassy plucked":
                    return "GlassyPlucked";
                case "Glassy short":
                    return "GlassyShort";
                case "Metal chime":
                    return "MetalChime";
                case "Notifiy exclamation":
                    return "NotifiyExclamation";
                case "Notify organic":
                    return "NotifyOrganic";
                case "Phone notification":
                    return "PhoneNotification";
                case "Ring":
                    return "Ring";
                default:
                    return "";
            }
        }
        /// <summary>
        /// Starts listening only when position reporting is not already running; it does not start
        /// the check-in reporting service.
        /// </summary>
        private async Task ReportPosition()
        {
            if (!GeoLocatorHelper.IsPositionReportingRunning)
            {
                await GeoLocatorHelper.StartLocationListeningAsync();
            }
        }

        private void ToggleMenu()
        {
            SharedApp.EventAggregator.GetEvent<ToggleMenuIsPresentedEvent>().Publish(true);
        }

        /// <summary>
        /// On tablets the instruction column is the width divided by 2.5, for example 400 on a
        /// 1000-wide screen, with a 10-wide separator and the map taking the rest. On other idioms
        /// the list takes the whole width, and the map and separator collapse to zero.
        /// </summary>
        private void UpdateViewGridColumnSize(int screenWidth)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                if (Device.Idiom == TargetIdiom.Tablet)
                {
                    DriverInstructionColumnWidth = new GridLength(screenWidth / 2.5);
                    MapSectionColumnWidth = GridLength.Star;
                    SeparatorColumnWidth = new GridLength(10);
                }
                else
                {
                    DriverInstructionColumnWidth = GridLength.Star;
                    MapSectionColumnWidth = new GridLength(0);
                    SeparatorColumnWidth = new GridLength(0);
                }
            });
        }

        /// <summary>
        /// On Android the user location layer is updated by hand from each position. On every
        /// platform, the camera follows while tracking is on.
        /// </summary>
        private void UserLocationChanged(object sender, PositionEventArgs e)
        {
            if (Device.RuntimePlatform == Device.Android)
            {
                var location = new LatLng(e.Position.Latitude, e.Position.Longitude);
                MapViewModel.UpdateUserLocationLayer(location, e.Position.Accuracy);
            }
            if (MapViewModel.TrackMyLocation)
            {
                MapViewModel.AnimateCameraToPoint(new LatLng(e.Position.Latitude, e.Position.Longitude), 0.0028);
            }
        }

        /// <summary>
        /// Toggles the break. From a break it returns on duty. On duty with no pending request, or
        /// with a pending off-duty or on-duty request, it goes on break immediately. Any other
        /// pending request sends on-duty with OnBreak as the expected state. The options popup is
        /// closed first.
        /// </summary>
        public async void GoOnOffBreak()
        {
            await PopupNavigation.Instance.PopAsync(true);
            switch (SharedApp.CurrentDriverStatuses.CurrentStatus)
            {
                case DriverStatus.OnBreak:
                    await UpdateDriverStatusesAsync(DriverStatus.OnDuty, DriverStatus.OnDuty);
                    break;
                case DriverStatus.OnDuty:
                    switch (SharedApp.CurrentDriverStatuses.RequestedStatus)
                    {
                        case DriverStatus.OffDuty:
                        case default(DriverStatus):
                        case DriverStatus.OnDuty:
                            await UpdateDriverStatusesAsync(DriverStatus.OnBreak, DriverStatus.OnBreak);
                            break;
                        default:
                            await UpdateDriverStatusesAsync(DriverStatus.OnDuty, DriverStatus.OnBreak);
                            break;
                    }
                    break;
                // Any other current status leaves the status unchanged once the popup has closed.
                default:
                    break;
            }
        }

        /// <summary>
        /// Toggles off duty. When off duty is already requested, it withdraws the request by asking
        /// for on duty; otherwise it asks for off duty. The options popup is closed first.
        /// </summary>
        public async void GoOffDuty()
        {
            await PopupNavigation.Instance.PopAsync(true);
            if (SharedApp.CurrentDriverStatuses.RequestedStatus == DriverStatus.OffDuty)
            {
                await UpdateDriverStatusesAsync(DriverStatus.OnDuty, DriverStatus.OnDuty);
                return;
            }
            await UpdateDriverStatusesAsync(DriverStatus.OffDuty, DriverStatus.OffDuty);
        }

        /// <summary>
        /// Asks for confirmation, sends driverStatusUpdate, and hands the server response to
        /// SetDriverStatusesAsync with status as the expected state. A declined dialog or a null
        /// response changes nothing.
        /// </summary>
        public async Task UpdateDriverStatusesAsync(DriverStatus driverStatusUpdate, DriverStatus status)
        {
            var confirmed = await PageDialogService.DisplayAlertAsync(LocalizationHelper.GetLocalizedString("UpdateStatus"), LocalizationHelper.GetLocalizedString("UpdateStatusQuestion"), LocalizationHelper.GetLocalizedString("Label_Yes"), LocalizationHelper.GetLocalizedString("Label_No"));
            if (confirmed)
            {
                var newDriverStatuses = await NorviRiaDispatchService.UpdateVehicleStatusAsync(driverStatusUpdate);
                if (newDriverStatuses != null)
                {
                    await SetDriverStatusesAsync(newDriverStatuses, status);
                }
            }
        }

        /// <summary>
        /// The status argument is the state the caller expects. On duty or on break resumes the jobs.
        /// Off duty stops jobs and location and leaves for service selection. Any other result means
        /// the server only recorded a request, which is shown to the driver, and the jobs keep running.
        /// </summary>
        public async Task SetDriverStatusesAsync(DriverStatuses statuses, DriverStatus status)
        {
            if ((status == DriverStatus.OnDuty || status == DriverStatus.OnBreak) && statuses.CurrentStatus == status)
            {
                SharedApp.CurrentDriverStatuses = statuses;
                OffDutyEvent = false;
                CurrentStatus = status;
                RequestedStatus = statuses.RequestedStatus;
                JobHelper.ResumeAllJobs();
            }
            else if (status == DriverStatus.OffDuty && statuses.CurrentStatus == status)
            {
                SharedApp.CurrentDriverStatuses = statuses;
                JobHelper.PauseAllJobs();
                GeoLocatorHelper.StopReportingPosition();
                await GeoLocatorHelper.StopLocationListeningAsync();

                await NavigationService.NavigateAsync("PrismNavigationPage/DriverSelectServicePage", null, true, false);
                // The last-report label is cleared only after navigation to service selection has
                // been requested.
                GeoLocatorHelper.LastReportedPositionAtLabel = null;
            }
            else
            {
                // For example, when going off duty with orders left, the server replies current
                // OnDuty and requested OffDuty. This branch then sets OffDutyEvent and shows the
                // pending-request alert, and CheckDriverRequestedStatus completes the change once
                // the list empties.
                SharedApp.CurrentDriverStatuses = statuses;
                RequestedStatus = statuses.RequestedStatus;
                if (statuses.RequestedStatus == DriverStatus.OffDuty)
                {
                    OffDutyEvent = true;
                }
                else if (statuses.RequestedStatus == DriverStatus.OnDuty)
                {
                    OffDutyEvent = false;
                }
                await this.PageDialogService.DisplayAlertAsync(LocalizationHelper.GetLocalizedString("RequestedStatusReceived"), LocalizationHelper.GetLocalizedString("UpdateWhenOrdersComplete"), LocalizationHelper.GetLocalizedString("OK"));
                JobHelper.ResumeAllJobs();
            }
        }
        private void ShowOptions()
        {
            PopupNavigation.Instance.PushAsync(new OptionsPage(this));
        }

        /// <summary>
        /// Replaces the options popup with the sound popup; the pop is not awaited before the push.
        /// </summary>
        private void ShowSoundOptions()
        {
            PopupNavigation.Instance.PopAsync(false);
            PopupNavigation.Instance.PushAsync(new SoundOptions(this), true);
        }
    }
}
