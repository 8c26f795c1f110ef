/*
 * Holds app-wide state in one static class. It defines constants that pair app names with
 * identifier keys, and settable globals that must be filled in before use, such as the service
 * URL, configuration, user, locale and screen metrics. It also creates single shared instances of
 * the section controller and the services, and offers helpers that test connectivity or map
 * AppName to platform-specific name forms. Several members read AppName and AppConfiguration, so
 * those must be assigned before they are used.
 */
using Plugin.Connectivity;
using Prism.Events;
using SharedForms.DependecyServices;
using SharedForms.Models;
using Shared.Forms.Services;
using Shared.Forms.Models;
using Shared.Forms;
using selvino.Services;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System;
using SharedForms.Services;

namespace Shared.Forms
{
    public static class SharedApp
    {
        /// <summary>
        /// Each app name constant is paired with an identifier constant below it; code here
        /// compares only the app names against AppName, in IsAppNorviria.
        /// </summary>
        public const string AppNameSelvino = "no.melmetia.selvino";
        public const string AppNameNorviriaDriver = "no.melmetia.norviriadriver";

        public const string SelvinoAppConfigurationId = "SELVINO_APP_CONFIGURATION_ID";
        public const string NorviriaDriverAppConfigurationId = "NORVIRIA_DRIVER_APP_CONFIGURATION_ID";

        public const string AppNameBriroLia = "no.melmetia.brirolia";
        public const string BriroLiaAppConfigurationId = "BRIROLIA_APP_CONFIGURATION_ID";

        public const string Taxi1AppConfigurationId = "VELVELIO_APP_CONFIGURATION_ID";

        public const string TaxiGarnevanAppConfigurationId = "TAXI_GARNEVAN_APP_CONFIGURATION_ID";

        public const string TaxiMelrobexAppConfigurationId = "TAXI_MELROBEX_APP_CONFIGURATION_ID";

        public const string DallelinTaxiAppConfigurationId = "DALLELIN_TAXI_APP_CONFIGURATION_ID";

        public const string AppNameWELVIZA = "no.melmetia.welviza";
        public const string WELVIZAAppConfigurationId = "WELVIZA_APP_CONFIGURATION_ID";

        public const string TaxiMelrobexCompanyMapperAppId = "TAXI_MELROBEX_COMPANY_MAPPER_APP_ID";

        public const string DallelinTaxiCompanyMapperAppId = "DALLELIN_TAXI_COMPANY_MAPPER_APP_ID";

        public const string AppNamePrireDex = "no.melmetia.priredex";
        public const string PrireDexCompanyMapperAppId = "PRIREDEX_COMPANY_MAPPER_APP_ID";

        public const string AppNameBranetoTaxi = "no.melmetia.gjoviktaxi";
        public const string BranetoTaxiCompanyMapperAppId = "BRANETO_TAXI_COMPANY_MAPPER_APP_ID";

        public const string AppNameBrisavio = "no.melmetia.brisavio";
        public const string BrisavioCompanyMapperAppId = "BRISAVIO_COMPANY_MAPPER_APP_ID";

        public const string AppNameTorvanix = "no.melmetia.torvanix";
        public const string TorvanixCompanyMapperAppId = "TORVANIX_COMPANY_MAPPER_APP_ID";

        public const string AppNameZenvitra = "no.melmetia.zenvitra";
        public const string ZenvitraCompanyMapperAppId = "ZENVITRA_COMPANY_MAPPER_APP_ID";

        public const string AppNameMirirenFleks = "no.melmetia.brakarfleks";
        public const string MirirenFleksCompanyMapperAppId = "MIRIREN_FLEKS_COMPANY_MAPPER_APP_ID";

        public const string AppNameMisaTor = "no.melmetia.misator";
        public const string MisaTorCompanyMapperAppId = "MISATOR_COMPANY_MAPPER_APP_ID";

        public const string AppNameQuavotra = "no.melmetia.quavotra";
        public const string QuavotraCompanyMapperAppId = "QUAVOTRA_COMPANY_MAPPER_APP_ID";

        public const string AppNameMiritec = "no.melmetia.miritec";
        public const string MiritecCompanyMapperAppId = "MIRITEC_COMPANY_MAPPER_APP_ID";

        public const string AppNameSelbera = "no.melmetia.selbera";
        public const string SelberaCompanyMapperAppId = "SELBERA_COMPANY_MAPPER_APP_ID";

        public static string ServiceConnectionUrl { get; set; } // This will hold the API service url.
        public static string VippsCallbackUrl { get; set; } // This will hold the Vipps callback url.
        public static string iOSVersion { get; set; }
        public static IEventAggregator EventAggregator { get; set; } // Event aggregator
        public static INativePlatformService NativePlatformService { get; set; } // This will hold the native funtionalities.
        public static AppConfiguration AppConfiguration { get; set; } // Holds the app configuration.
        public static User User { get; set; } // The global user instance to the app.
        public static CultureInfo Locale { get; set; } 
        public static string AppName { get; set; }
        public static string AppVersion { get; set; }
        public static string UserAgent { get; set; }
        public static bool IsMapInitialized { get; set; }
        public static bool IsUserDataInitialized { get; set; }
        public static int ScreenHeight { get; set; }
        public static double AndroidStatusBarHeight { get; set; }
        public static double AndroidNavigationBarHeight { get; set; }
        public static DriverStatuses CurrentDriverStatuses { get; set; }
        /// <summary>
        /// The get-only initializer gives one controller per process; its Map and Reset paths read
        /// AppConfiguration.ShowNearbyCars, so that must be set first.
        /// </summary>
        public static SectionController SectionController { get; } = new SectionController(); // This will help with section management
        /// <summary>
        /// There is no initializer, so the list is null until assigned.
        /// </summary>
        public static List<HttpResponseMessage> DeveloperLog {get;set;}
        /// <summary>
        /// A public field with no initializer, null until something assigns it.
        /// </summary>
        public static ApiHttpClient ApiClient;

        /// <summary>
        /// Rounds a share of ScreenHeight to whole pixels, e.g. 800 × 0.3 = 240; stays 0 until
        /// ScreenHeight is set.
        /// </summary>
        public static int MapSpace(double screenHeightPercentage = .3) => (int)Math.Round(ScreenHeight * screenHeightPercentage, 0);

        /// <summary>
        /// Each service is created once, when SharedApp is first accessed, and shared by all
        /// callers through these get-only properties.
        /// </summary>
        public static StorageService StorageService { get; } = new StorageService();
        public static OrderService OrderService { get; } = new OrderService();
        public static MapboxService MapboxService { get; } = new MapboxService();
        public static AccountsService AccountsService { get; } = new AccountsService();
        public static PricingService PricingService { get; } = new PricingService();
        public static PaymentApiService PaymentApiService { get; } = new PaymentApiService();

        /// <summary>
        /// Where the connectivity plugin isn't supported, the app is treated as online; otherwise
        /// the current connection state is returned.
        /// </summary>
        public static bool DoIHaveInternet()
        {
            if (!CrossConnectivity.IsSupported)
                return true;

            return CrossConnectivity.Current.IsConnected;
        }
        /// <summary>
        /// Accepts either of two name forms and returns the Android form on Android and the other
        /// form elsewhere; for example, AppName "no.melmetia.velvelio" on Android returns
        /// "no.melmetia.apps.velvelio". Any other AppName gives null.
        /// </summary>
        public static string AppNameVelvelio() => AppName == "no.melmetia.apps.velvelio" || AppName == "no.melmetia.velvelio" ? Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.Android ? "no.melmetia.apps.velvelio" : "no.melmetia.velvelio" : null;

        public static string AppNameTaxiGarnevan() => AppName == "no.melmetia.apps.taxi.garnevantaxi" || AppName == "no.melmetia.garnevantaxi" ? Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.Android ? "no.melmetia.apps.taxi.garnevantaxi" : "no.melmetia.garnevantaxi" : null;

        public static string AppNameTaxiMelrobex() => AppName == "no.melmetia.apps.taxi.melrobextaxi" || AppName == "no.melmetia.melrobextaxi" ? Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.Android ? "no.melmetia.apps.taxi.melrobextaxi" : "no.melmetia.melrobextaxi" : null;

        /// <summary>
        /// Same pattern, but the non-Android form here is "no.melmetia.dallelin" rather than one
        /// ending in "taxi".
        /// </summary>
        public static string AppNameDallelinTaxi() => AppName == "no.melmetia.apps.taxi.dallelintaxi" || AppName == "no.melmetia.dallelin" ? Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.Android ? "no.melmetia.apps.taxi.dallelintaxi" : "no.melmetia.dallelin" : null;
        /// <summary>
        /// True for six app names; as a property it is evaluated on each read, so it follows later
        /// changes to AppName.
        /// </summary>
        public static bool IsAppNorviria => AppName == AppNameWELVIZA || AppName == AppNameTorvanix || AppName == AppNameBrisavio || AppName == AppNameMirirenFleks || AppName == AppNameMisaTor || AppName == AppNameQuavotra;
    }
}
