/*
 * Drives the address search screen. OnNavigatedTo reads which address is wanted (destination,
 * origin, home or work), any prefilled text and a position, then marks the page initialized. Every
 * change of SearchText runs SearchForAddress, which fills SearchResults from the map service's
 * autocomplete or, when address search is off, from meeting-point zones. Picking a result sets
 * SelectedAddressItem, whose setter runs SelectAddress. SelectAddress checks zones, asks for a
 * house number when a street address lacks one, and otherwise goes back with the address keyed by
 * the mode name. House-number entry and cancel restore the search state, while skip, map pick and
 * close each go back with their own parameter key.
 */
using Shared.Forms;
using SharedForms.Models;
using SharedForms.Models.Enums;
using selvino.Services;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using SharedForms.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using Naxam.Mapbox;
using Prism.Common;
using Shared.Forms.Models;
using SharedForms;
using SharedForms.Events;
using SharedForms.ViewModels;
using Xamarin.Forms;

namespace selvino.ViewModels
{
    public class AddressSearchPageViewModel : ViewModelBase
    {
        #region -- Private helpers --
        private List<AddressViewModel> searchResults = new List<AddressViewModel>();
        private string searchText;
        private AddressViewModel selectedAddressItem;
        private string validationText;
        private bool canPickFromMap;
        /// <summary>
        /// Street title saved when house-number entry opens. HouseNumberText builds the search text
        /// on top of it, and CancelHouseNumber restores it.
        /// </summary>
        private string initialSearchTextBeforeHouseNumber;
        private string addressError;
        private bool isAddressResultListVisible = true;
        private bool isHouseNumberEntryVisible;
        private string houseNumberText;
        private bool isLoadingAddressResult;
        /// <summary>
        /// Position taken from the navigation parameters and passed to each autocomplete request.
        /// It stays unset when neither currentPosition nor originCoordinate applies.
        /// </summary>
        private LatLng currentPosition;
        #endregion

        #region -- Constructor -
        public AddressSearchPageViewModel(INavigationService navigationService, IPageDialogService pageDialogService)
			: base(navigationService, pageDialogService)
        {
            // The predicate needs SearchText longer than two characters, so "ab" is refused and
            // "abc" accepted wherever CanExecute is consulted. The SearchText setter calls Execute
            // directly.
            AutoCompleteCommand = new DelegateCommand(SearchForAddress, () => SearchText.Length > 2);
            SearchAddressCommand = new DelegateCommand(SearchForAddress);
            AddressItemSelectedCommand = new DelegateCommand(SelectAddress);
            CloseAddressSearchCommand = new DelegateCommand(CloseDialog);
            ChooseAddressFromMapCommand = new DelegateCommand(ChooseAddressFromMap);
            ConfirmHouseNumberCommand = new DelegateCommand(ConfirmHouseNumber);
            CancelHouseNumberCommand = new DelegateCommand(CancelHouseNumber);
            SkipDestinationCommand = new DelegateCommand(SkipDestination);
            ValidationText = SharedForms.Resources.LocalizationHelper.GetLocalizedString(
                "Placeholder_SearchValidation");
        }
        #endregion

        #region -- Public properties --

        public IPageDialogService DialogService { get; }

        /// <summary>
        /// Always publishes a toast, unlike ShowMessage, which can show an alert dialog instead.
        /// IsDeveloper is false when there is no user or profile.
        /// </summary>
        private void ShowErrorMessage(ErrorModel errorModel)
        {
            errorModel.IsDeveloper = SharedApp.User?.Profile?.IsDeveloper ?? false;

            SharedApp.EventAggregator.GetEvent<ToastMessageEvent>().Publish(errorModel);
        }

        private void SkipDestination()
        {
            // Carries only the key "SkipDestination", with an empty string as its value, and goes
            // back modally.
            NavigationService.GoBackAsync(new NavigationParameters { { "SkipDestination", "" } }, true);
        }

        private void CancelHouseNumber()
        {
            // Assigning HouseNumberText runs its setter, which reads SelectedAddressItem's
            // municipality, so a selection must still exist here. That setter briefly sets
            // SearchText to the title plus municipality, and the last line then puts back the
            // plain saved title. Each SearchText assignment starts an autocomplete.
            HouseNumberText = "";
            IsHouseNumberEntryVisible = false;
            IsAddressResultListVisible = true;
            SearchText = initialSearchTextBeforeHouseNumber;
        }

        private void ConfirmHouseNumber()
        {
            // Takes the first current result whose municipality label equals the selected item's.
            // The current results are the ones produced by the autocomplete that HouseNumberText
            // started.
            var selectedAddress = SearchResults.FirstOrDefault(sr =>
                sr.MunicipalityLabel == SelectedAddressItem.MunicipalityLabel);

            if (selectedAddress !=null)
            {
                selectedAddressItem = selectedAddress;

                // If the matched result still has no house number, IsAddressValid reopens
                // house-number entry and returns false, and the not-found toast follows.
                if (IsAddressValid())
                {
                    SelectAddress();
                }
                else
                {
                    ShowErrorMessage(new ErrorModel
                    {
                        DisplayError =
                            SharedForms.Resources.LocalizationHelper.GetLocalizedString(
                                "Error_AddressWithHouseNumberNotFound")
                    });
                }
            }
            else
            {
                ShowErrorMessage(new ErrorModel
                {
                    DisplayError =
                        SharedForms.Resources.LocalizationHelper.GetLocalizedString("Error_InvalidAddress")
                });
            }
        }

        /// <summary>
        /// Needs both destination mode and the app setting. OnNavigatedTo raises its change once
        /// AddressMode is known.
        /// </summary>
        public bool CanSkipDestination => AddressMode == AddressMode.Destination
                                             && Shared.Forms.SharedApp.AppConfiguration.CanSkipDestinationAddress;

        public string AddressError
        {
            get => addressError;
            set => SetProperty(ref addressError, value);
        }
        
        public DelegateCommand AddressItemSelectedCommand { get; }
        
        public AddressMode AddressMode { get; private set; }
        
        public DelegateCommand AutoCompleteCommand { get; }
        
        public DelegateCommand ChooseAddressFromMapCommand { get; }
        
        public DelegateCommand CloseAddressSearchCommand { get; }
        
        public DelegateCommand ConfirmHouseNumberCommand { get; }
        
        public DelegateCommand CancelHouseNumberCommand { get; }
        
        public bool IsInitialized { get; private set; }
        
        public bool IsRecentAddressesInitialized { get; }
        
        public DelegateCommand SearchAddressCommand { get; }
        public DelegateCommand SkipDestinationCommand { get; }
        
        /// <summary>
        /// Only destination and origin have their own placeholder; home, work and any other mode
        /// get the generic one.
        /// </summary>
        public string SearchBarPlaceholder
        {
            get
            {
                if (AddressMode == AddressMode.Destination)
                    return SharedForms.Resources.LocalizationHelper.GetLocalizedString("Placeholder_SearchForDestination");
                if (AddressMode == AddressMode.Origin)
                    return SharedForms.Resources.LocalizationHelper.GetLocalizedString("Placeholder_SearchForOrigin");

                return SharedForms.Resources.LocalizationHelper.GetLocalizedString("Placeholder_Search");
            }
        }
        
        /// <summary>
        /// Assigned as a whole new list rather than changed in place, so SetProperty sees a new
        /// reference and raises the change.
        /// </summary>
        public List<AddressViewModel> SearchResults
        {
            get => searchResults;
            set => SetProperty(ref searchResults, value);
        }

        public string SearchText
        {
            get => searchText;
            // SetProperty raises the change only when the value differs, so the extra
            // RaisePropertyChanged makes it fire even for unchanged text. Every assignment,
            // including the same text, then starts a search through AutoCompleteCommand.
            set
            {
                SetProperty(ref searchText, value);
                RaisePropertyChanged("SearchText");
                AutoCompleteCommand.Execute();
            }
        }
        
        public bool IsHouseNumberEntryVisible
        {
            get => isHouseNumberEntryVisible;
            set => SetProperty(ref isHouseNumberEntryVisible, value);
        }
        
        public bool IsAddressResultListVisible
        {
            get => isAddressResultListVisible;
            set => SetProperty(ref isAddressResultListVisible, value);
        }
        
        public string HouseNumberText
        {
            get => houseNumberText;
            set
            {
                // The field searchText is written directly first, so only the last assignment goes
                // through the setter and starts one search. With saved title "Elm Road", typed "4"
                // and municipality "Town", SearchText becomes "Elm Road4 Town".
                // SelectedAddressItem must be set, because its municipality label is read.
                SetProperty(ref houseNumberText, value);

                searchText = initialSearchTextBeforeHouseNumber;
                searchText += value;
                SearchText = SearchText + " " + SelectedAddressItem.MunicipalityLabel;
            }
        }
        
        /// <summary>
        /// Selecting an item runs the selection flow at once, including zone checks and navigation
        /// back. ConfirmHouseNumber writes the field, so that SelectAddress runs only once.
        /// </summary>
        public AddressViewModel SelectedAddressItem
        {
            get => selectedAddressItem;
            set
            {
                SetProperty(ref selectedAddressItem, value);

                AddressItemSelectedCommand.Execute();
            }
        }
        
        public string ValidationText
        {
            get => validationText;
            set => SetProperty(ref validationText, value);
        }
        
        public bool CanPickFromMap
        {
            get => canPickFromMap;
            set => SetProperty(ref canPickFromMap, value);
        }
        
        /// <summary>
        /// Set when a home or work search was opened with "ProfilePage". SelectAddress then goes
        /// back without modal navigation.
        /// </summary>
        public bool ReturnToProfileSettingsPage { get; private set; }
        
        public bool IsLoadingAddressResult
        {
            get => isLoadingAddressResult;
            set => SetProperty(ref isLoadingAddressResult, value);
        }
        #endregion

        #region -- Overrides --

        /// <summary>
        /// Besides answering, it switches the page into house-number entry when the selection is a
        /// street address without a house number. A null selection or any other item type counts as
        /// valid.
        /// </summary>
        public bool IsAddressValid()
        {
            if (SelectedAddressItem == null) return true;

            if (SelectedAddressItem.AddressItemType == AddressItemType.StreetAddress)
            {
                if (string.IsNullOrEmpty(SelectedAddressItem.Address?.HouseNumber))
                {
                    // While IsInitialized is false, SelectAddress returns at once, so any
                    // selection raised during these updates does nothing. SearchText is set before
                    // the saved title, so this autocomplete runs on the title.
                    IsInitialized = false;
                    SearchText = SelectedAddressItem.TitleLabel;
                    initialSearchTextBeforeHouseNumber = SelectedAddressItem.TitleLabel;
                    IsHouseNumberEntryVisible = true;
                    IsAddressResultListVisible = false;
                    IsInitialized = true;
                    return false;
                }
            }

            return true;
        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);

            if (parameters.Count > 0)
            {
                // Map picking is offered only when the caller did not pass "PickFromMap" and
                // address search is enabled.
                CanPickFromMap = !(parameters.ContainsKey("PickFromMap")) &&
                                 Shared.Forms.SharedApp.AppConfiguration.IsAddresSearchEnabled;

                // Keys are checked in the order Destination, Origin, Home, Work, and the first one
                // present fixes AddressMode. With none of them, the mode is left as it was.
                if (parameters.ContainsKey("Destination"))
                {
                    AddressMode = AddressMode.Destination;
                    
                    Title = SharedForms.Resources.LocalizationHelper.GetLocalizedString(
                        "Label_SearchForDestination");

                    if (!string.IsNullOrWhiteSpace(parameters["Destination"].ToString()))
                    {
                        // Written to the field, not the property, so prefilling does not start a
                        // search. The change is raised further down.
                        searchText = parameters["Destination"].ToString();
                    }
                }
                else if (parameters.ContainsKey("Origin"))
                {
                    AddressMode = AddressMode.Origin;

                    Title = SharedForms.Resources.LocalizationHelper.GetLocalizedString(
                        "Label_SearchForOrigin");

                    if (!string.IsNullOrWhiteSpace(parameters["Origin"].ToString()))
                    {
                        searchText = parameters["Origin"].ToString();
                    }
                }
                else if (parameters.ContainsKey("Home"))
                {
                    AddressMode = AddressMode.Home;

                    Title = SharedForms.Resources.LocalizationHelper.GetLocalizedString(
                        "Label_SearchForHomeAddress");

                    // Only the exact value "ProfilePage" sets the flag; other values leave it
                    // untouched.
                    if (parameters["Home"].ToString() == "ProfilePage")
                    {
                        ReturnToProfileSettingsPage = true;
                    }
                }
                else if (parameters.ContainsKey("Work"))
                {
                    AddressMode = AddressMode.Work;

                    Title = SharedForms.Resources.LocalizationHelper.GetLocalizedString(
                        "Label_SearchForWorkAddress");

                    if (parameters["Work"].ToString() == "ProfilePage")
                    {
                        ReturnToProfileSettingsPage = true;
                    }
                }

                RaisePropertyChanged("SearchText");
                RaisePropertyChanged("CanSkipDestination");

                // With address search off, the full sorted meeting-point list is shown before any
                // text is typed.
                if (!Shared.Forms.SharedApp.AppConfiguration.IsAddresSearchEnabled)
                {
                    SearchResults = GetMeetingPoints();
                }
                if (parameters.ContainsKey("currentPosition"))
                {

                    // The value must be a LatLng, because it is cast directly.
                    currentPosition = (LatLng)(parameters["currentPosition"]);
                    IsInitialized = true;
                    return;
                }
                else if (parameters["originCoordinate"] != null && string.IsNullOrWhiteSpace(searchText))
                {
                    Coordinate coordinate = parameters[("originCoordinate")] as Coordinate;
                    currentPosition = new LatLng(coordinate.Latitude, coordinate.Longitude);
                    IsInitialized = true;
                    return;
                }
            }

            // Reached when no parameters were passed or no position was found. Every path ends
            // with IsInitialized true, which lets SelectAddress act.
            IsInitialized = true;
        }
        #endregion

        #region -- Private helpers --
        private async void ChooseAddressFromMap()
        {
            await NavigationService.GoBackAsync(new NavigationParameters { { "ChooseFromMap", AddressMode } }, true);
        }

        private void CloseDialog()
        {
            NavigationService.GoBackAsync(new NavigationParameters { { "CancelSearchForAddressPage", AddressMode } }, true);
        }

        private async void SearchForAddress()
        {

            // Starts empty, so a null reply from the map service leaves an empty list rather than
            // null. The service gets the whole current text and currentPosition.
            List<AddressViewModel> searchAddresses = new List<AddressViewModel>();

            IsLoadingAddressResult = true;

            if (SharedApp.AppConfiguration.IsAddresSearchEnabled)
            {
                var result = await SharedApp.MapboxService.GetAutocompleteFor(SearchText,currentPosition);

                if (result != null)
                {
                    foreach (var address in result)
                    {
                        searchAddresses.Add(address);
                    }
                }
            }
            else
            {
                // Filters meeting points by name; an empty text matches every zone.
                searchAddresses = GetMeetingPoints(SearchText);
            }
            SearchResults = searchAddresses;
            IsLoadingAddressResult = false;
        }

        /// <summary>
        /// A null searchText returns all meeting-point zones. Otherwise a zone's Name must contain
        /// the text, ignoring case, so "cen" matches "Central Square". An empty string matches
        /// every name, since IndexOf returns 0 for it. Results are sorted by TitleLabel.
        /// </summary>
        private List<AddressViewModel> GetMeetingPoints(string searchText = null)
        {
            List<Zone> zones;
            if (searchText == null)
            {
                 zones = NorviRiaDispatchService.NearbyZones.Zones.Where(x => x.IsMeetingPoint).ToList();
            }
            else
            {
                 zones = NorviRiaDispatchService.NearbyZones.Zones.Where(x => x.IsMeetingPoint && x.Name.IndexOf(searchText, StringComparison.OrdinalIgnoreCase)>=0).ToList();
            }
            
            List<AddressViewModel> searchResults = new List<AddressViewModel>();

            if (zones != null)
            {
                foreach (var zone in zones)
                {
                    // Each item gets only the zone's address, the meeting-point flag and the
                    // bus-stop icon. ZoneId is filled in later by SelectAddress.
                    var addressItem = new AddressViewModel
                    {
                        Address = zone.Address,
                        IsMeetingPoint = true,
                        IconSource = "resource://selvino.Assets.icons.busstopIcon.svg"
                    };

                    searchResults.Add(addressItem);
                }
            }
            
            return searchResults.OrderBy(x => x.TitleLabel).ToList();
        }

        private async void SelectAddress()
        {
            // Does nothing before OnNavigatedTo has finished, or while IsAddressValid is switching
            // the page into house-number entry.
            if (IsInitialized)
            {
                if (SharedApp.IsAppNorviria)
                {
                    bool foundInValidZone = false;
                    // The first matching zone wins, and its Id is stored on the selected item. A
                    // zone without a coverage polygon matches only when its address LatLng equals
                    // the selected address's LatLng. Any other zone matches when the selected
                    // coordinate lies inside its polygon.
                    foreach (Zone zone in NorviRiaDispatchService.NearbyZones?.Zones)
                    {
                        if (zone.CoveragePositions == null)
                        {
                            if (zone.Address.LatLng != SelectedAddressItem.Address.LatLng)
                            {
                                continue;
                            }

                            SelectedAddressItem.ZoneId = zone.Id;
                            foundInValidZone = true;
                            break;
                        }

                        if (
                            NorviRiaDispatchService.IsPointInPolygon(zone.CoveragePositions,
                                SelectedAddressItem.Address.LocationCoordinate))
                        {
                            SelectedAddressItem.ZoneId = zone.Id;
                            foundInValidZone = true;
                            break;
                        }
                    }

                    // An address outside every zone stops here with a message and no navigation.
                    if (!foundInValidZone)
                    {
                        ShowMessage(new ErrorModel()
                        {
                            DisplayError = SharedForms.Resources.LocalizationHelper.GetLocalizedString("Error_Address_Not_In_Valid_Zone")
                        });
                        return;
                    }
                }

                // The key is the mode's name, such as "Destination" or "Home", the same names
                // OnNavigatedTo reads.
                var parameters = new NavigationParameters
                {
                    { AddressMode.ToString(), SelectedAddressItem }

                };

                // Checked after the zone search, so a street address without a house number gets
                // its ZoneId first and then switches to house-number entry instead of leaving.
                if (!IsAddressValid()) return;

                // Searches opened from the profile page go back without modal navigation; all
                // others go back modally.
                if (ReturnToProfileSettingsPage)
                {
                    await NavigationService.GoBackAsync(parameters);
                }
                else
                {
                    await NavigationService.GoBackAsync(parameters, true);
                }
            }
        }
        /// <summary>
        /// A null model is ignored. Errors tagged with the Alert category are shown as a dialog
        /// with an OK button; all others go out as toasts with the developer flag taken from the
        /// user profile.
        /// </summary>
        private async void ShowMessage(ErrorModel errorModel)
        {
            if (errorModel == null) return;
            if (errorModel.Categories?.Count > 0 && errorModel.Categories.Contains(ErrorCategory.Alert))
            {
                await DialogService.DisplayAlertAsync(string.Empty, errorModel.DisplayError, "OK");
                return;
            }

            errorModel.IsDeveloper = SharedApp.User?.Profile?.IsDeveloper ?? false;
            SharedApp.EventAggregator.GetEvent<ToastMessageEvent>().Publish(errorModel);
        }
        
        #endregion
    }
}
