/*
 * Wraps an address for display in a Prism view model. Labels are computed from the wrapped address
 * and its item type on every read and are never stored. Those computed labels raise no change
 * notifications of their own, so after the address or its fields change, the internal notify
 * method must be called to refresh bound views. The proximity helpers measure straight-line
 * distance in raw latitude and longitude degrees, not in metres.
 */
using System;
using Prism.Mvvm;
using SharedForms.Resources;
using Shared.Forms.Models;
using Xamarin.Forms;
using SharedForms.Models.Enums;
using SharedForms.Models;

namespace SharedForms.ViewModels
{
    public class AddressViewModel : BindableBase
    {
        /// <summary>
        /// True only for a street address whose house number is null or empty, which marks the
        /// address as incomplete.
        /// </summary>
        public bool ShowDetailsIcon { 
            get {
                return AddressItemType == AddressItemType.StreetAddress ? string.IsNullOrEmpty(Address?.HouseNumber) : false;                
            }
        }

        public bool IsMeetingPoint { 
            get { return isMeetingPoint; }
            set {
                SetProperty(ref isMeetingPoint, value);
            }
        }

        public Guid ZoneId { get; set; }

        private OldAddress address;
        public OldAddress Address
        {
            get { return address; }
            set
            {
                SetProperty(ref address, value);
            }
        }

        private AddressItemType addressItemType;
        public AddressItemType AddressItemType
        {
            get { return addressItemType; }
            set
            {
                SetProperty(ref addressItemType, value);
            }
        }

        /// <summary>
        /// Meeting points show only a localized label. Otherwise, Municipality "Oslo", PostCode
        /// "0150" and District "Sentrum" give "Oslo, 0150 Sentrum". With no municipality, the
        /// result starts with a space.
        /// </summary>
        public string DescriptionLabel {
            get {
                if (IsMeetingPoint) return LocalizationHelper.GetLocalizedString("Label_MeetingPoint");
                var preaddress = (Address?.Municipality == null) ? "" : Address.Municipality + ",";
                return $"{preaddress} {Address?.PostCode} {Address?.District}";
            }
        }

        public string MunicipalityLabel {
            get {
                return Address?.Municipality ?? "";
            }
        }

        public ImageSource iconSource;

        public ImageSource IconSource {
            get { 
                return iconSource;
            }
            set {
                SetProperty(ref iconSource , value);
            }
        }

        /// <summary>
        /// Falls back to a localized "fetching" text while street, number and letter are all
        /// missing.
        /// </summary>
        public string OriginTitleLabel {
            get {
                if (string.IsNullOrWhiteSpace(TitleLabel)) {
                    return LocalizationHelper.GetLocalizedString("Label_FetchingAddress");
                }
                return TitleLabel;
            }
        }

        public string TitleLabel {
            get {
                // Example: "MAIN STREET 12B" becomes "Main street 12b". With every part null, the
                // string is a single space, so the property returns null.
                var streetAndHouseNr = $"{Address?.StreetName??""} {Address?.HouseNumber ?? ""}{Address?.HouseLetter ?? ""}";
                if(string.IsNullOrWhiteSpace(streetAndHouseNr)) {
                    return null;
                }
                if(streetAndHouseNr.Length > 1) {
                    return $"{char.ToUpper(streetAndHouseNr[0])}{streetAndHouseNr.ToLower().Substring(1)}";
                }
                else {
                    return streetAndHouseNr.ToUpper();
                }
            }
        }

        public bool isMeetingPoint;

        /// <summary>
        /// Compares distance in degrees against delta. A latitude difference of 0.0003 and a
        /// longitude difference of 0.0004 give exactly 0.0005, which counts as close because the
        /// test is inclusive.
        /// </summary>
        public bool IsAddressCloseTo(Coordinate coordinate, double delta = 0.0005) {
            if(Address?.Location == null) {
                return false;
            }

            var latitudeDiff = coordinate.Latitude - Address.LocationCoordinate.Latitude;
            var longitudeDiff = coordinate.Longitude - Address.LocationCoordinate.Longitude;

            return Math.Sqrt(latitudeDiff * latitudeDiff + longitudeDiff * longitudeDiff) <= delta;
        }

        public double DistanceTo(Coordinate coordinate) {
            if(Address?.Location == null) {
                // MaxValue lets address-less entries sort last when ordering by distance.
                return double.MaxValue;
            }

            var latitudeDiff = coordinate.Latitude - Address.LocationCoordinate.Latitude;
            var longitudeDiff = coordinate.Longitude - Address.LocationCoordinate.Longitude;

            return Math.Sqrt(latitudeDiff * latitudeDiff + longitudeDiff * longitudeDiff);
        }

        /// <summary>
        /// Address only notifies for itself, so this raises every dependent computed property
        /// together.
        /// </summary>
        internal void NotifyPropertyChangedManual() {
            RaisePropertyChanged(nameof(Address));
            RaisePropertyChanged(nameof(TitleLabel));
            RaisePropertyChanged(nameof(OriginTitleLabel));
            RaisePropertyChanged(nameof(IconSource));
            RaisePropertyChanged(nameof(DescriptionLabel));
            RaisePropertyChanged(nameof(AddressItemType));
            RaisePropertyChanged(nameof(ShowDetailsIcon));
            RaisePropertyChanged(nameof(MunicipalityLabel));
        }
    }
}
