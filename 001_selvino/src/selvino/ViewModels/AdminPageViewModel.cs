/*
 * Lets a developer switch the API base URL the app talks to. SelectEndpoint maps a command
 * parameter either to one of the fixed endpoint constants or to the typed CustomUrl. It stores the
 * choice under one preference key and makes it SharedApp.ServiceConnectionUrl only when storing
 * succeeds. After every call the HTTP client is rebuilt and CurrentEndpoint is refreshed, and
 * ClosePage leaves the page modally.
 */
using System;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using PropertyChanged;
using Shared.Forms;
using Shared.Forms.Services;
using SharedForms;
using SharedForms.Models;

namespace selvino.ViewModels
{
    public class AdminPageViewModel : ViewModelBase
    {
        #region -- Private helpers --
        /// <summary>
        /// One storage key holds whichever endpoint was chosen last, so each save replaces the one
        /// before.
        /// </summary>
        private const string EndpointPreferenceKey = "DeveloperEndpointPreference";
        private const string EndpointOptionProduction = "https://api.rideservice.example/api/";
        private const string EndpointOptionDevelopment = "https://dev.rideservice.example/api/";
        private const string EndpointOptionStaging = "https://staging.rideservice.example/api/";
        private const string EndpointOptionExternal = "https://next.rideservice.example/api/";
        private const string EndpointOptionQuavotra = "https://region-one.rideservice.example/api/";
        private const string EndpointOptionPelvenix = "https://region-two.rideservice.example/api/";

        /// <summary>
        /// Starts with the scheme so the custom field comes prefilled. Choosing a named option
        /// overwrites it with that option's URL.
        /// </summary>
        private string customUrl = "https://";
        #endregion

        #region -- Constructor --
        public AdminPageViewModel(INavigationService navigationService, IPageDialogService pageDialogService) 
			: base (navigationService, pageDialogService)
        {
            SelectEndpointCommand = new DelegateCommand<string>(SelectEndpoint);
            ClosePageCommand = new DelegateCommand(ClosePage);
        }
        #endregion


        #region -- Public Properties --
        public DelegateCommand ClosePageCommand { get; set; }

        public string CurrentEndpoint
        {
            // Has no backing field, so SelectEndpoint raises its change by hand after the shared
            // URL may have changed.
            get { return SharedApp.ServiceConnectionUrl; }
        }

        public string CustomUrl
        {
            get => customUrl;
            set => SetProperty(ref customUrl, value);
        }

        public DelegateCommand<string> SelectEndpointCommand { get; }
        #endregion


        #region -- Private Helpers --
        private async void SelectEndpoint(string endpoint)
        {
            // Each named case saves first and changes the live URL and the custom field only when
            // the save reports success. "dispatcherV2" maps to EndpointOptionExternal. An unknown
            // parameter matches no case and still reaches the client rebuild below.
            switch (endpoint)
            {
                case "Prod":
                    if (await SharedApp.StorageService.SaveValueAsStringAsync(
                        EndpointPreferenceKey, EndpointOptionProduction))
                    {
                        SharedApp.ServiceConnectionUrl = EndpointOptionProduction;
                        CustomUrl = EndpointOptionProduction;
                    }
                    break;
                case "Dev":
                    if (await SharedApp.StorageService.SaveValueAsStringAsync(EndpointPreferenceKey,
                        EndpointOptionDevelopment))
                    {
                        SharedApp.ServiceConnectionUrl = EndpointOptionDevelopment;
                        CustomUrl = EndpointOptionDevelopment;
                    }
                    break;
                case "Staging":
                    if (await SharedApp.StorageService.SaveValueAsStringAsync(
                        EndpointPreferenceKey, EndpointOptionStaging))
                    {
                        SharedApp.ServiceConnectionUrl = EndpointOptionStaging;
                        CustomUrl = EndpointOptionStaging;
                    }
                    break;
                case "dispatcherV2":
                    if (await SharedApp.StorageService.SaveValueAsStringAsync(
                        EndpointPreferenceKey, EndpointOptionExternal))
                    {
                        SharedApp.ServiceConnectionUrl = EndpointOptionExternal;
                        CustomUrl = EndpointOptionExternal;
                    }
                    break;
                case "Quavotra":
                    if (await SharedApp.StorageService.SaveValueAsStringAsync(EndpointPreferenceKey,
                        EndpointOptionQuavotra))
                    {
                        SharedApp.ServiceConnectionUrl = EndpointOptionQuavotra;
                        CustomUrl = EndpointOptionQuavotra;
                    }
                    break;
                case "Pelvenix":
                    if (await SharedApp.StorageService.SaveValueAsStringAsync(EndpointPreferenceKey,
                        EndpointOptionPelvenix))
                    {
                        SharedApp.ServiceConnectionUrl = EndpointOptionPelvenix;
                        CustomUrl = EndpointOptionPelvenix;
                    }
                    break;
                case "Custom":
                    // A null CustomUrl is neither saved nor applied. Otherwise the typed text is
                    // stored and used as it is, and CustomUrl itself is not changed.
                    var saved = CustomUrl != null;
                    if (saved)
                    {
                        saved = await SharedApp.StorageService.SaveValueAsStringAsync(
                            EndpointPreferenceKey, CustomUrl);
                    }
                    
                    if (saved)
                    {
                        SharedApp.ServiceConnectionUrl = CustomUrl;
                    }
                    break;
            }
            RaisePropertyChanged("CurrentEndpoint");
            // The cached client is cleared before OauthHttpClient.Client is read for the new
            // ApiHttpClient. This runs on every call, even when no save succeeded.
            OauthHttpClient.ClearHttpClientInstance();
            SharedApp.ApiClient = new ApiHttpClient(OauthHttpClient.Client);

        }

        private async void ClosePage()
        {
            await NavigationService.GoBackAsync(useModalNavigation: true);
        }
        #endregion
    }
}
