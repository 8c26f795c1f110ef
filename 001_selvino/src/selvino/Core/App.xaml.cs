/*
 * Starts a multi-brand Prism app in which one codebase serves many app identifiers, and picks the
 * theme, string culture, service URL, App Center start and payment callback from the identifier
 * the platform reports. OnInitialized first fills the static SharedApp state from the resolved
 * platform service. ConfigureBrand then reads AppName and Locale from that state, so it must run
 * after them. A stored developer preference can then replace the brand's ServiceConnectionUrl
 * before the API client is built and a recurring configuration job is registered. RegisterTypes
 * maps each page to its view model, and OnStart navigates to a start page chosen by AppName.
 */
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using selvino.Helpers;
using selvino.Resources;
using selvino.Resources.AppThemes;
using selvino.Services;
using selvino.ViewModels;
using selvino.Views;
using selvino.Views.Driver;
using Prism;
using Prism.Events;
using Prism.Ioc;
using SharedForms.DependecyServices;
using System;
using System.Web;

namespace selvino.Core
{
    public partial class App
    {
        /// <summary>
        /// The parameterless constructor passes a null initializer, so only the registrations made
        /// in RegisterTypes and by the Prism base class are added.
        /// </summary>
        public App() : this(null) { }

        /// <summary>
        /// Platform projects pass an IPlatformInitializer here so that Prism can add their
        /// platform-specific registrations to the container alongside RegisterTypes.
        /// </summary>
        public App(IPlatformInitializer initializer) : base(initializer)
        {
        }

        /// <summary>
        /// Because this is async void, the caller resumes at the first await that does not complete
        /// at once. Everything after that await, including the developer endpoint override,
        /// ApiClient creation and job registration, can therefore run after the caller has moved
        /// on.
        /// </summary>
        protected async override void OnInitialized()
        {
            // Loads the XAML for the application before any Resources assignment in ConfigureBrand
            // replaces the resource dictionary.
            InitializeComponent();

            // Initialize Shared Forms Services
            Shared.Forms.SharedApp.EventAggregator = Container.Resolve<IEventAggregator>();
            // The later SharedApp fields are all read from this service, so it has to be resolved
            // before AppName, Locale, AppVersion and UserAgent are filled in.
            Shared.Forms.SharedApp.NativePlatformService = Container.Resolve<INativePlatformService>();
            // AppName is the identifier that ConfigureBrand and OnStart both branch on, so it has
            // to be set before either of them runs.
            Shared.Forms.SharedApp.AppName = Shared.Forms.SharedApp.NativePlatformService.GetAppName();
            // Locale is stored first, and ConfigureBrand assigns it to every string resource's
            // Culture.
            Shared.Forms.SharedApp.Locale = Shared.Forms.SharedApp.NativePlatformService.GetLocale();
            // Hands the locale just read back to the platform service, so the native side and
            // SharedApp.Locale hold the same value.
            Shared.Forms.SharedApp.NativePlatformService.SetLocale(Shared.Forms.SharedApp.Locale);
            Shared.Forms.SharedApp.AppVersion = Shared.Forms.SharedApp.NativePlatformService.GetAppVersion();
            Shared.Forms.SharedApp.UserAgent = Shared.Forms.SharedApp.NativePlatformService.GetUserAgent();

            // Runs after AppName and Locale are set and before the developer check, so a stored
            // developer endpoint overrides the URL the brand chose.
            ConfigureBrand();

            // Check preferences for developer endpoint
            bool isDeveloperPreference = await Shared.Forms.SharedApp.StorageService.GetStoredValueAsBoolAsync("IsDeveloperPreference");
            // Both conditions must hold: the boolean preference must be set and the endpoint key
            // must not read as null. Otherwise the brand URL from ConfigureBrand stays. The stored
            // string is read a second time for the assignment.
            if (isDeveloperPreference && await Shared.Forms.SharedApp.StorageService.GetStoredValueAsStringAsync("DeveloperEndpointPreference") != null)
                Shared.Forms.SharedApp.ServiceConnectionUrl = await Shared.Forms.SharedApp.StorageService.GetStoredValueAsStringAsync("DeveloperEndpointPreference");

            // The client is built after both the brand URL and any developer override are in
            // place, and it wraps the shared OauthHttpClient.Client instance.
            Shared.Forms.SharedApp.ApiClient = new Shared.Forms.Services.ApiHttpClient(Shared.Forms.Services.OauthHttpClient.Client);

            // Registers ConfigurationService.GetAppConfigurationSettings as a method group under
            // the job name, with a five-minute Interval. How often and when it first runs is up to
            // JobHelper.
            JobHelper.CreateNewJob(new JobHelper.Job()
            { Name= "AppConfigurationJob", Action = ConfigurationService.GetAppConfigurationSettings, Interval = TimeSpan.FromMinutes(5) });
        }

        /// <summary>
        /// Applies one brand's settings, based on the app identity. The four helper checks are
        /// tried in order, and the first one that returns non-null applies its settings and
        /// returns. Only if all four return null does the switch on AppName run. An AppName that
        /// matches no case leaves the theme, URL, App Center and callback unset by this method.
        /// </summary>
        private void ConfigureBrand()
        {
            // The first brand check. Each branch sets the URL, swaps the whole Resources
            // dictionary for a theme, sets the culture on both the shared Strings and the brand's
            // own strings, starts App Center, and stores a callback.
            if (Shared.Forms.SharedApp.AppNameVelvelio() != null)
            {
                // ServiceConnectionUrl is assigned here and may be overwritten later in
                // OnInitialized by the developer endpoint preference.
                Shared.Forms.SharedApp.ServiceConnectionUrl = "https://booking-api.example/api/";
                // Assigning Resources replaces the application's resource dictionary with the
                // theme instance, so styles and colours come from this brand's theme.
                Resources = new Taxi1Theme();
                // Every branch sets the shared Strings culture together with the brand-specific
                // strings, so that both resource sets resolve text in the same locale.
                selvino.Resources.Strings.Culture = Shared.Forms.SharedApp.Locale;
                Velvelio_Strings.Culture = Shared.Forms.SharedApp.Locale;

                // Starts App Center's Analytics and Crashes modules with a combined app-secret
                // string, using an android entry and an ios entry separated by semicolons.
                AppCenter.Start("android=<your-android-app-secret>;" +
                                "ios=<your-ios-app-secret>;",
                    typeof(Analytics), typeof(Crashes));

                // HttpUtility.UrlEncode escapes the scheme separator, turning ":" into "%3a" and
                // each "/" into "%2f", so the callback can be placed inside another URL's query.
                Shared.Forms.SharedApp.VippsCallbackUrl = HttpUtility.UrlEncode("velvelio://velvelio-pay");
                // Returning here keeps the AppName switch below from running as well, even if
                // AppName would also match one of its cases.
                return;
            }
            else if (Shared.Forms.SharedApp.AppNameTaxiGarnevan() != null)
            {
                Shared.Forms.SharedApp.ServiceConnectionUrl = "https://booking-api.example/api/";
                Resources = new TaxiGarnevanTheme();
                selvino.Resources.TaxiGarnevan_Strings.Culture = Shared.Forms.SharedApp.Locale;
                selvino.Resources.Strings.Culture = Shared.Forms.SharedApp.Locale;

                AppCenter.Start("android=<your-android-app-secret>;" +
                                "ios=<your-ios-app-secret>",
                typeof(Analytics), typeof(Crashes));

                Shared.Forms.SharedApp.VippsCallbackUrl = HttpUtility.UrlEncode("taxiGarnevan://taxiGarnevan-pay");
                return;
            }
            else if (Shared.Forms.SharedApp.AppNameTaxiMelrobex() != null)
            {
                Shared.Forms.SharedApp.ServiceConnectionUrl = "https://booking-api.example/api/";
                Resources = new TaxiMelrobexTheme();
                selvino.Resources.TaxiMelrobex_String.Culture = Shared.Forms.SharedApp.Locale;
                selvino.Resources.Strings.Culture = Shared.Forms.SharedApp.Locale;

                AppCenter.Start("android=<your-android-app-secret>;" +
                                "ios=<your-ios-app-secret>",
                typeof(Analytics), typeof(Crashes));
                Shared.Forms.SharedApp.VippsCallbackUrl = HttpUtility.UrlEncode("taxiMelrobex://taxiMelrobex-pay");
                return;
            }

            else if (Shared.Forms.SharedApp.AppNameDallelinTaxi() != null)
            {
                Shared.Forms.SharedApp.ServiceConnectionUrl = "https://booking-api.example/api/";
                Resources = new DallelinTaxiTheme();
                selvino.Resources.DallelinTaxi_Strings.Culture = Shared.Forms.SharedApp.Locale;
                selvino.Resources.Strings.Culture = Shared.Forms.SharedApp.Locale;

                AppCenter.Start("android=<your-android-app-secret>;" +
                                "ios=<your-ios-app-secret>",
                typeof(Analytics), typeof(Crashes));
                Shared.Forms.SharedApp.VippsCallbackUrl = HttpUtility.UrlEncode("dallelinTaxi://dallelin-pay");
                return;
            }


            // Falls back to an exact, case-sensitive match on the AppName identifier when none of
            // the helper checks above returned non-null.
            switch (Shared.Forms.SharedApp.AppName)
            {
                // Each case sets the same kinds of values as the helper branches, but ends with
                // break instead of return, because nothing follows the switch.
                case "no.melmetia.priredex":
                    Shared.Forms.SharedApp.ServiceConnectionUrl = "https://booking-api.example/api/";
                    Resources = new PrireDex();
                    PrireDex_Strings.Culture = Shared.Forms.SharedApp.Locale;
                    selvino.Resources.Strings.Culture = Shared.Forms.SharedApp.Locale;

                    AppCenter.Start("android=<your-android-app-secret>;" +
                                    "ios=<your-ios-app-secret>",
                    typeof(Analytics), typeof(Crashes));
                    Shared.Forms.SharedApp.VippsCallbackUrl = HttpUtility.UrlEncode("prireDex://prireDex-pay");
                    break;

                // Sets the URL, theme, cultures and App Center, but this case does not assign
                // VippsCallbackUrl.
                case "no.melmetia.welviza":
                    Shared.Forms.SharedApp.ServiceConnectionUrl = "https://booking-api.example/api/";
                    Resources = new WelvizaTheme();
                    Welviza_Strings.Culture = Shared.Forms.SharedApp.Locale;
                    selvino.Resources.Strings.Culture = Shared.Forms.SharedApp.Locale;

                    AppCenter.Start("android=<your-android-app-secret>;" +
                                    "ios=<your-ios-app-secret>",
                    typeof(Analytics), typeof(Crashes));
                    break;

                case "no.melmetia.brirolia":
                    Shared.Forms.SharedApp.ServiceConnectionUrl = "https://booking-api.example/api/";
                    Resources = new BriroLiaTheme();
                    selvino.Resources.Strings.Culture = Shared.Forms.SharedApp.Locale;
                    BriroLia_Strings.Culture = Shared.Forms.SharedApp.Locale;

                    AppCenter.Start("android=<your-android-app-secret>;" +
                                    "ios=<your-ios-app-secret>;",
                    typeof(Analytics), typeof(Crashes));
                    Shared.Forms.SharedApp.VippsCallbackUrl = HttpUtility.UrlEncode("briroLia://briroLia-pay");
                    break;

                case "no.melmetia.selvino":
                    Shared.Forms.SharedApp.ServiceConnectionUrl = "https://booking-api.example/api/";
                    Resources = new SelvinoTheme();
                    selvino.Resources.Strings.Culture = Shared.Forms.SharedApp.Locale;

                    AppCenter.Start("android=<your-android-app-secret>;" +
                                    "ios=<your-ios-app-secret>",
                    typeof(Analytics), typeof(Crashes));

                    Shared.Forms.SharedApp.VippsCallbackUrl = HttpUtility.UrlEncode("selvino://selvino-pay");
                    break;

                // This identifier also controls OnStart, which sends it to the driver dashboard
                // instead of the customer RootPage. Like the welviza case, it does not assign
                // VippsCallbackUrl.
                case "no.melmetia.norviriadriver":
                    Shared.Forms.SharedApp.ServiceConnectionUrl = "https://booking-api.example/api/";
                    Resources = new NorviriaDriverTheme();
                    NorviriaDriver_Strings.Culture = Shared.Forms.SharedApp.Locale;
                    selvino.Resources.Strings.Culture = Shared.Forms.SharedApp.Locale;

                    AppCenter.Start("android=<your-android-app-secret>;" +
                                    "ios=<your-ios-app-secret>",
                    typeof(Analytics), typeof(Crashes));
                    break;

                // The case label, theme class and callback scheme use different names here. The
                // values in the code are the ones that take effect.
                case "no.melmetia.gjoviktaxi":
                    Shared.Forms.SharedApp.ServiceConnectionUrl = "https://booking-api.example/api/";
                    Resources = new BranetoTaxiTheme();
                    selvino.Resources.Strings.Culture = Shared.Forms.SharedApp.Locale;
                    BranetoTaxi_Strings.Culture = Shared.Forms.SharedApp.Locale;

                    AppCenter.Start("android=<your-android-app-secret>;" +
                                    "ios=<your-ios-app-secret>;",
                    typeof(Analytics), typeof(Crashes));
                    Shared.Forms.SharedApp.VippsCallbackUrl = HttpUtility.UrlEncode("gjoviktaxi://branetoTaxi-pay");
                    break;

                case "no.melmetia.brisavio":
                    Shared.Forms.SharedApp.ServiceConnectionUrl = "https://booking-api.example/api/";
                    Resources = new BrisavioTheme();
                    Brisavio_Strings.Culture = Shared.Forms.SharedApp.Locale;
                    selvino.Resources.Strings.Culture = Shared.Forms.SharedApp.Locale;

                    AppCenter.Start("android=<your-android-app-secret>;" +
                                    "ios=<your-ios-app-secret>",
                    typeof(Analytics), typeof(Crashes));
                    Shared.Forms.SharedApp.VippsCallbackUrl = HttpUtility.UrlEncode("Brisavio://Brisavio-pay");
                    break;

                case "no.melmetia.torvanix":
                    Shared.Forms.SharedApp.ServiceConnectionUrl = "https://booking-api.example/api/";
                    Resources = new TorvanixTheme();
                    selvino.Resources.Torvanix_Strings.Culture = Shared.Forms.SharedApp.Locale;
                    selvino.Resources.Strings.Culture = Shared.Forms.SharedApp.Locale;

                    AppCenter.Start("android=<your-android-app-secret>;" +
                                    "ios=<your-ios-app-secret>;",
                    typeof(Analytics), typeof(Crashes));
                    Shared.Forms.SharedApp.VippsCallbackUrl = HttpUtility.UrlEncode("Torvanix://Torvanix-pay");
                    break;

                case "no.melmetia.zenvitra":
                    Shared.Forms.SharedApp.ServiceConnectionUrl = "https://booking-api.example/api/";
                    Resources = new ZenvitraTheme();
                    Zenvitra_Strings.Culture = Shared.Forms.SharedApp.Locale;
                    selvino.Resources.Strings.Culture = Shared.Forms.SharedApp.Locale;

                    AppCenter.Start("android=<your-android-app-secret>;" +
                                    "ios=<your-ios-app-secret>;",
                    typeof(Analytics), typeof(Crashes));
                    Shared.Forms.SharedApp.VippsCallbackUrl = HttpUtility.UrlEncode("Zenvitra://Zenvitra-pay");
                    break;

                // OnStart routes this AppName to PelvenixOrderPage instead of RootPage.
                case "no.melmetia.tromsplass":
                    // OnStart routes this identifier to PelvenixOrderPage, so the theme and
                    // strings set here apply to that start page.
                    Shared.Forms.SharedApp.ServiceConnectionUrl = "https://booking-api.example/api/";
                    Resources = new PelvenixPlassTheme();
                    PelvenixPlass_Strings.Culture = Shared.Forms.SharedApp.Locale;
                    selvino.Resources.Strings.Culture = Shared.Forms.SharedApp.Locale;

                    AppCenter.Start("android=<your-android-app-secret>;" +
                                    "ios=<your-ios-app-secret>;",
                    typeof(Analytics), typeof(Crashes));
                    Shared.Forms.SharedApp.VippsCallbackUrl = HttpUtility.UrlEncode("PelvenixPlass://PelvenixPlass-pay");
                    break;

                // This case uses the same MiritecTheme as the miritec case, but sets its own
                // MirirenFleks_Strings culture and callback scheme.
                case "no.melmetia.brakarfleks":
                    Shared.Forms.SharedApp.ServiceConnectionUrl = "https://booking-api.example/api/";
                    Resources = new MiritecTheme();
                    MirirenFleks_Strings.Culture = Shared.Forms.SharedApp.Locale;
                    selvino.Resources.Strings.Culture = Shared.Forms.SharedApp.Locale;

                    AppCenter.Start("android=<your-android-app-secret>;" +
                                    "ios=<your-ios-app-secret>;",
                    typeof(Analytics), typeof(Crashes));
                    Shared.Forms.SharedApp.VippsCallbackUrl = HttpUtility.UrlEncode("MirirenFleks://MirirenFleks-pay");
                    break;

                case "no.melmetia.quavotra":
                    Shared.Forms.SharedApp.ServiceConnectionUrl = "https://booking-api.example/api/";
                    Resources = new QuavotraTheme();
                    Quavotra_Strings.Culture = Shared.Forms.SharedApp.Locale;
                    selvino.Resources.Strings.Culture = Shared.Forms.SharedApp.Locale;

                    AppCenter.Start("android=<your-android-app-secret>;" +
                                    "ios=<your-ios-app-secret>;",
                    typeof(Analytics), typeof(Crashes));
                    Shared.Forms.SharedApp.VippsCallbackUrl = HttpUtility.UrlEncode("Quavotra://Quavotra-pay");
                    break;

                // Theme shared with the brakarfleks case, with Miritec_Strings as the
                // brand-specific string resource.
                case "no.melmetia.miritec":
                    Shared.Forms.SharedApp.ServiceConnectionUrl = "https://booking-api.example/api/";
                    Resources = new MiritecTheme();
                    Miritec_Strings.Culture = Shared.Forms.SharedApp.Locale;
                    selvino.Resources.Strings.Culture = Shared.Forms.SharedApp.Locale;
                    AppCenter.Start("android=<your-android-app-secret>;" +
                                    "ios=<your-ios-app-secret>;",
                    typeof(Analytics), typeof(Crashes));
                    Shared.Forms.SharedApp.VippsCallbackUrl = HttpUtility.UrlEncode("Miritec://Miritec-pay");
                    break;

                case "no.melmetia.selbera":
                    Shared.Forms.SharedApp.ServiceConnectionUrl = "https://booking-api.example/api/";
                    Resources = new SelberaTheme();
                    Selbera_Strings.Culture = Shared.Forms.SharedApp.Locale;
                    selvino.Resources.Strings.Culture = Shared.Forms.SharedApp.Locale;

                    AppCenter.Start("android=<your-android-app-secret>;" +
                                    "ios=<your-ios-app-secret>;",
                    typeof(Analytics), typeof(Crashes));
                    Shared.Forms.SharedApp.VippsCallbackUrl = HttpUtility.UrlEncode("Selbera://Selbera-pay");
                    break;
            }


        }

        /// <summary>
        /// Each page is registered under its type name, and the navigation URIs in OnStart must use
        /// these names. For example, "NorviriaMasterDetailPage/DriverDashboardPage" needs both
        /// types registered below.
        /// </summary>
        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // RegisterForNavigation pairs each page with its view model type under the page's type
            // name, which is the segment used in navigation URIs.
            containerRegistry.RegisterForNavigation<MainPage, MainPageViewModel>();
            containerRegistry.RegisterForNavigation<PhoneNumberPage, PhoneNumberPageViewModel>();
            containerRegistry.RegisterForNavigation<MasterPage, MasterPageViewModel>();
            containerRegistry.RegisterForNavigation<ConfirmSmsPage, ConfirmSmsPageViewModel>();
            containerRegistry.RegisterForNavigation<AddressSearchPage, AddressSearchPageViewModel>();
            // Registered so that navigation URIs can include it as a segment that hosts the pages
            // after it in a navigation page.
            containerRegistry.RegisterForNavigation<PrismNavigationPage, PrismNavigationPageViewModel>();
            containerRegistry.RegisterForNavigation<RegisterUserProfile, RegisterUserProfileViewModel>();
            containerRegistry.RegisterForNavigation<ProfilePage, ProfilePageViewModel>();
            containerRegistry.RegisterForNavigation<RegisterCreditCardPage, RegisterCreditCardPageViewModel>();
            containerRegistry.RegisterForNavigation<TermsAndConditionsPage, TermsAndConditionsPageViewModel>();
            containerRegistry.RegisterForNavigation<PrivacyPage, PrivacyPageViewModel>();
            containerRegistry.RegisterForNavigation<HelpPage, HelpPageViewModel>();
            containerRegistry.RegisterForNavigation<OrdersPage, OrdersViewModel>();
            containerRegistry.RegisterForNavigation<PaymentCardsPage, PaymentCardsPageViewModel>();
            containerRegistry.RegisterForNavigation<DibsPaymentWindowPage, DibsPaymentWindowPageViewModel>();
            containerRegistry.RegisterForNavigation<PaymentCardDetailsPage, PaymentCardDetailsPageViewModel>();
            containerRegistry.RegisterForNavigation<AdminPage, AdminPageViewModel>();
            containerRegistry.RegisterForNavigation<SelectCountryCodePage, SelectCountryCodePageViewModel>();
            containerRegistry.RegisterForNavigation<VippsPaymentPage, VippsPaymentPageViewModel>();
            containerRegistry.RegisterForNavigation<PrivacySettingsPage, PrivacySettingsPageViewModel>();
            containerRegistry.RegisterForNavigation<RatingPage, RatingPageViewModel>();
            containerRegistry.RegisterForNavigation<RootPage, RootPageViewModel>();

            //Driver Pages
            containerRegistry.RegisterForNavigation<DriverDashboardPage, DriverDashboardPageViewModel>();
            containerRegistry.RegisterForNavigation<DriverSelectServicePage, DriverSelectServiceViewModel>();
            containerRegistry.RegisterForNavigation<DriverRegisterProfilePage, DriverRegisterProfilePageViewModel>();
            // Needed as the first segment of the norviriadriver start URI in OnStart, with
            // DriverDashboardPage as the detail page.
            containerRegistry.RegisterForNavigation<NorviriaMasterDetailPage, NorviriaMasterDetailPageViewModel>();

            //onboarding pages
            containerRegistry.RegisterForNavigation<OnboardingQuavotraPage, OnboardingPageViewModel>();
            // The four onboarding pages all map to the same OnboardingPageViewModel type, so any
            // change to that view model affects each of them.
            containerRegistry.RegisterForNavigation<OnboardingWELVIZAPage, OnboardingPageViewModel>();
            containerRegistry.RegisterForNavigation<OnboardingPelvenixPage, OnboardingPageViewModel>();
            containerRegistry.RegisterForNavigation<OnboardingMirirenPage, OnboardingPageViewModel>();
            containerRegistry.RegisterForNavigation<PelvenixOrderPage, PelvenixOrderPageViewModel>();
            containerRegistry.RegisterForNavigation<AppStatusPage, AppStatusPageViewModel>();
            containerRegistry.RegisterForNavigation<PelvenixOfferPage, PelvenixOfferPageViewModel>();
            containerRegistry.RegisterForNavigation<PelvenixReceiptsPage, PelvenixReceiptsPageViewModel>();
            containerRegistry.RegisterForNavigation<SingleReceiptPage, SingleReceiptPageViewModel>();
            containerRegistry.RegisterForNavigation<PelvenixQrCodePage, PelvenixQrCodePageViewModel>();
            containerRegistry.RegisterForNavigation<AvailableDeparturesPage, AvailableDeparturesPageViewModel>();
            containerRegistry.RegisterForNavigation<MiritecOrdersPage, MiritecOrdersPageViewModel>();
        }

        /// <summary>
        /// Picks the first page by AppName. Only two identifiers get their own start page, and
        /// every other identifier, including ones that matched no brand in ConfigureBrand, gets
        /// MasterPage/RootPage.
        /// </summary>
        protected override void OnStart()
        {
            // Runs the base OnStart before navigating.
            base.OnStart();

            // Uses the same AppName read in OnInitialized, so the start page and the theme chosen
            // in ConfigureBrand always come from the same identifier.
            switch (Shared.Forms.SharedApp.AppName)
            {
                case "no.melmetia.norviriadriver":
                    // The absolute URI replaces the whole navigation stack, and the segments are
                    // resolved by the names registered in RegisterTypes. The returned task is not
                    // awaited, so OnStart returns before navigation finishes.
                    NavigationService.NavigateAsync("selvino:///NorviriaMasterDetailPage/DriverDashboardPage");
                    break;

                case "no.melmetia.tromsplass":
                    // Uses the same MasterPage host as the default case, but shows
                    // PelvenixOrderPage in place of RootPage.
                    NavigationService.NavigateAsync("selvino:///MasterPage/PelvenixOrderPage");
                    break;

                default:
                    // The default route for every other AppName. Both segments must stay
                    // registered in RegisterTypes or navigation cannot resolve them.
                    NavigationService.NavigateAsync("selvino:///MasterPage/RootPage");
                    break;
            }

        }
    }
}
