/*
 * Holds the app settings read from the appConfiguration/mine endpoint. ConfigurationService stores
 * an instance in SharedApp.AppConfiguration and publishes it on AppConfigurationUpdate, and view
 * models such as the order page read it from there.
 */
using System;

namespace selvino.Services
{
    public class AppConfiguration
    {
        /// <summary>
        /// An OutOfService value makes the order page open AppStatusPage modally.
        /// </summary>
        public AppStatus Status { get; set; }
        public bool IsPaymentEnabled { get; set; }
        public bool IsAddresSearchEnabled { get; set; }
        public bool CanSkipDestinationAddress { get; set; }
        public double NearbyPlacesRatio { get; set; }
        public bool ShowNearbyCars { get; set; }
        public bool IsBusinessModeEnabled { get; set; }
        public bool IsRatingEnabled { get; set; }
        /// <summary>
        /// Copied into the order page's MaxPassengers on each update, replacing that page's default
        /// of 32.
        /// </summary>
        public int MaximumNumberOfPassengers { get; set; }
        public bool AskForNumberOfPassengerBeforeOffer { get; set; }
        public bool ShowOnboardingPages { get; set; }
        public string StatusMessage { get; set; }
        public double NELatitude { get; set; }
        public double NELongitude { get; set; }
        public double SWLatitude { get; set; }
        public double SWLongitude { get; set; }
        public bool UserPositionShouldOverrideDefaultLocation { get; set; }
        public bool IsCompanyBillingEnabled { get; set; }
        public bool CanPreOrder { get; set; }
        public TimeSpan? PreOrderLimit { get; set; }
    }
}
