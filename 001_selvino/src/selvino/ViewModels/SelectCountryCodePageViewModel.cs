/*
 * Backs a page for picking a phone dialling code. It builds a fixed in-memory list of countries
 * with their codes, groups the list by each entry's SortIndex for a grouped display, and exposes
 * two commands that both navigate back to the previous page. The selection command sends the
 * chosen code string back under the "CountryCode" navigation key. The other command returns with
 * no parameters. Both commands watch the same inherited CanExecuteCommand flag, which is cleared
 * while a back navigation runs and set again afterwards. The constructor's order matters: load the
 * data, group it, then create the commands.
 */
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using Shared.Forms.Models;
using System.Collections.Generic;
using System.Linq;

namespace selvino.ViewModels
{
    /// <summary>
    /// All state is set once in the constructor: the country list, its grouped copy and the two
    /// commands. Nothing in this class rebuilds SortedCountries later, so the grouped view reflects
    /// the list only as it stood at construction.
    /// </summary>
    public class SelectCountryCodePageViewModel : ViewModelBase
    {
        /// <summary>
        /// Both services go straight to the base class. The NavigationService that both commands
        /// use is inherited from there rather than held in a field of this class.
        /// </summary>
        public SelectCountryCodePageViewModel(
            INavigationService navigationService,
            IPageDialogService pageDialogService) : base(navigationService, pageDialogService)
        {
            // This must run before the grouping below. Countries is null until LoadCountries
            // assigns it, and Enumerable.GroupBy throws ArgumentNullException on a null source.
            LoadCountries();

            // GroupBy keeps groups in the order their first member appears in Countries, and keeps
            // members in list order within each group. Reordering the list in LoadCountries
            // therefore reorders both the groups and their rows.
            var sortedCountries = Countries.GroupBy(x => x.SortIndex);
            // GroupBy is deferred, so copying it into a List enumerates it once and freezes the
            // result. Because Countries has a public setter, assigning a new list later leaves
            // SortedCountries showing the old groups. The string key type means SortIndex is a
            // string. The list constructor accepts the grouping because IGrouping is covariant in
            // its key.
            SortedCountries = new List<IGrouping<string, Country>>(sortedCountries);

            // ObservesCanExecute makes Prism re-query CanExecute whenever CanExecuteCommand raises
            // PropertyChanged. The string parameter is whatever the view binds as the command
            // parameter, and it reaches CountrySelected unchanged.
            CountrySelectedCommand = new DelegateCommand<string>(CountrySelected).ObservesCanExecute(() => CanExecuteCommand);
            // This command observes the same flag as CountrySelectedCommand, so clearing it in
            // either handler disables both commands together.
            NavigateBackCommand = new DelegateCommand(NavigateBack).ObservesCanExecute(() => CanExecuteCommand);
        }

        /// <summary>
        /// This is the source data for the page. Neither Name nor PhoneCountryCode is unique. "
        /// United Kingdom" and "United Kingdom" differ only by the leading space. "Dominican
        /// Republic" appears three times with different codes. "+44" belongs to five entries. Code
        /// that needs one row per country or per code must not key on either field alone.
        /// </summary>
        public List<Country> Countries { get; set; }
        /// <summary>
        /// The countries grouped by SortIndex, with no sort step applied. Group order and row order
        /// follow Countries exactly. For example, "Cote d'Ivoire" comes after "Czech Republic" if
        /// both have the same SortIndex, because that is their order in the list.
        /// </summary>
        public List<IGrouping<string, Country>> SortedCountries { get; set; }
        /// <summary>
        /// The string parameter is passed back to the previous page as it is, with no check. A null
        /// or empty value from the view is sent back the same way.
        /// </summary>
        public DelegateCommand<string> CountrySelectedCommand { get; set; }
        public DelegateCommand NavigateBackCommand { get; set; }

        /// <summary>
        /// This is async void because DelegateCommand&lt;string&gt; takes an Action&lt;string&gt;.
        /// The command returns to its caller at the first await, and nothing awaits the rest. For
        /// example, if the view passes "+45", the page navigated back to receives
        /// NavigationParameters whose "CountryCode" entry is "+45".
        /// </summary>
        async void CountrySelected(string countryCode)
        {
            // Clearing the flag before the await disables both commands while the back navigation
            // is in progress. A second tap, or a tap on the back command, is refused instead of
            // starting a second GoBackAsync.
            CanExecuteCommand = false;
            // "CountryCode" is the only link between this page and the page it returns to.
            // Renaming the key here without changing the code that reads it would silently drop
            // the selection. The trailing true matches the argument NavigateBack passes, so both
            // paths leave this page the same way.
            await NavigationService.GoBackAsync(new NavigationParameters
            {
                { "CountryCode", countryCode}
            }, true);
            // This runs only after GoBackAsync completes. It re-enables both commands on this
            // instance, even though the page may no longer be on screen by then.
            CanExecuteCommand = true;
        }

        /// <summary>
        /// Called only from the constructor. Each call replaces Countries with a new list and does
        /// not touch SortedCountries.
        /// </summary>
        void LoadCountries()
        {
            // The first six entries have names that begin with a space and repeat countries that
            // also appear later. Because they are first in the list, the group they fall into is
            // the first group in SortedCountries, and they come first within that group. Codes are
            // text because some contain a hyphen, such as "+1-684". Several countries share one
            // code, for example "+1" for Canada, Puerto Rico, United States and the US Minor
            // Outlying Islands.
            Countries = new List<Country>
            {
                new Country { Name = " United Kingdom", PhoneCountryCode = "+44"},
                new Country { Name = " Denmark", PhoneCountryCode = "+45" },
                new Country { Name = " Sweden", PhoneCountryCode = "+46" },
                new Country { Name = " Norway", PhoneCountryCode = "+47" },
                new Country { Name = " Poland", PhoneCountryCode = "+48" },
                new Country { Name = " Germany", PhoneCountryCode = "+49" },
                new Country { Name = "Afghanistan", PhoneCountryCode = "+93" },
                new Country { Name = "Albania", PhoneCountryCode = "+355" },
                new Country { Name = "Algeria", PhoneCountryCode = "+213" },
                new Country { Name = "American Samoa", PhoneCountryCode = "+1-684" },
                new Country { Name = "Andorra", PhoneCountryCode = "+376" },
                new Country { Name = "Angola", PhoneCountryCode = "+244" },
                new Country { Name = "Anguilla", PhoneCountryCode = "+1-264" },
                new Country { Name = "Antarctica", PhoneCountryCode = "+672" },
                new Country { Name = "Antigua and Barbuda", PhoneCountryCode = "+1-268" },
                new Country { Name = "Argentina", PhoneCountryCode = "+54" },
                new Country { Name = "Armenia", PhoneCountryCode = "+374" },
                new Country { Name = "Aruba", PhoneCountryCode = "+297" },
                new Country { Name = "Australia", PhoneCountryCode = "+61" },
                new Country { Name = "Austria", PhoneCountryCode = "+43" },
                new Country { Name = "Azerbaijan", PhoneCountryCode = "+994" },
                new Country { Name = "Bahamas", PhoneCountryCode = "+1-242" },
                new Country { Name = "Bahrain", PhoneCountryCode = "+973" },
                new Country { Name = "Bangladesh", PhoneCountryCode = "+880" },
                new Country { Name = "Barbados", PhoneCountryCode = "+1-246" },
                new Country { Name = "Belarus", PhoneCountryCode = "+375" },
                new Country { Name = "Belgium", PhoneCountryCode = "+32" },
                new Country { Name = "Belize", PhoneCountryCode = "+501" },
                new Country { Name = "Benin", PhoneCountryCode = "+229" },
                new Country { Name = "Bermuda", PhoneCountryCode = "+1-441" },
                new Country { Name = "Bhutan", PhoneCountryCode = "+975" },
                new Country { Name = "Bolivia", PhoneCountryCode = "+591" },
                new Country { Name = "Bonaire", PhoneCountryCode = "+599" },
                new Country { Name = "Bosnia and Herzegovina", PhoneCountryCode = "+387" },
                new Country { Name = "Botswana", PhoneCountryCode = "+267" },
                new Country { Name = "Bouvet Island", PhoneCountryCode = "+47" },
                new Country { Name = "Brazil", PhoneCountryCode = "+55" },
                new Country { Name = "British Indian Ocean Territory", PhoneCountryCode = "+246" },
                new Country { Name = "Brunei Darussalam", PhoneCountryCode = "+673" },
                new Country { Name = "Bulgaria", PhoneCountryCode = "+359" },
                new Country { Name = "Burkina Faso", PhoneCountryCode = "+226" },
                new Country { Name = "Burundi", PhoneCountryCode = "+257" },
                new Country { Name = "Cambodia", PhoneCountryCode = "+855" },
                new Country { Name = "Cameroon", PhoneCountryCode = "+237" },
                new Country { Name = "Canada", PhoneCountryCode = "+1" },
                new Country { Name = "Cape Verde", PhoneCountryCode = "+238" },
                new Country { Name = "Cayman Islands", PhoneCountryCode = "+1-345" },
                new Country { Name = "Central African Republic", PhoneCountryCode = "+236" },
                new Country { Name = "Chad", PhoneCountryCode = "+235" },
                new Country { Name = "Chile", PhoneCountryCode = "+56" },
                new Country { Name = "China", PhoneCountryCode = "+86" },
                new Country { Name = "Christmas Island", PhoneCountryCode = "+61" },
                new Country { Name = "Cocos (Keeling) Islands", PhoneCountryCode = "+61" },
                new Country { Name = "Colombia", PhoneCountryCode = "+57" },
                new Country { Name = "Comoros", PhoneCountryCode = "+269" },
                new Country { Name = "Congo", PhoneCountryCode = "+242" },
                new Country { Name = "Democratic Republic of the Congo", PhoneCountryCode = "+243" },
                new Country { Name = "Cook Islands", PhoneCountryCode = "+682" },
                new Country { Name = "Costa Rica", PhoneCountryCode = "+506" },
                new Country { Name = "Croatia", PhoneCountryCode = "+385" },
                new Country { Name = "Cuba", PhoneCountryCode = "+53" },
                new Country { Name = "Curacao", PhoneCountryCode = "+599" },
                new Country { Name = "Cyprus", PhoneCountryCode = "+357" },
                new Country { Name = "Czech Republic", PhoneCountryCode = "+420" },
                new Country { Name = "Cote d'Ivoire", PhoneCountryCode = "+225" },
                new Country { Name = "Denmark", PhoneCountryCode = "+45" },
                new Country { Name = "Djibouti", PhoneCountryCode = "+253" },
                new Country { Name = "Dominica", PhoneCountryCode = "+1-767" },
                new Country { Name = "Dominican Republic", PhoneCountryCode = "+1-809" },
                new Country { Name = "Dominican Republic", PhoneCountryCode = "+1-829" },
                new Country { Name = "Dominican Republic", PhoneCountryCode = "+1-849" },
                new Country { Name = "Ecuador", PhoneCountryCode = "+593" },
                new Country { Name = "Egypt", PhoneCountryCode = "+20" },
                new Country { Name = "El Salvador", PhoneCountryCode = "+503" },
                new Country { Name = "Equatorial Guinea", PhoneCountryCode = "+240" },
                new Country { Name = "Eritrea", PhoneCountryCode = "+291" },
                new Country { Name = "Estonia", PhoneCountryCode = "+372" },
                new Country { Name = "Ethiopia", PhoneCountryCode = "+251" },
                new Country { Name = "Falkland Islands (Malvinas)", PhoneCountryCode = "+500" },
                new Country { Name = "Faroe Islands", PhoneCountryCode = "+298" },
                new Country { Name = "Fiji", PhoneCountryCode = "+679" },
                new Country { Name = "Finland", PhoneCountryCode = "+358" },
                new Country { Name = "France", PhoneCountryCode = "+33" },
                new Country { Name = "French Guiana", PhoneCountryCode = "+594" },
                new Country { Name = "French Polynesia", PhoneCountryCode = "+689" },
                new Country { Name = "French Southern Territories", PhoneCountryCode = "+262" },
                new Country { Name = "Gabon", PhoneCountryCode = "+241" },
                new Country { Name = "Gambia", PhoneCountryCode = "+220" },
                new Country { Name = "Georgia", PhoneCountryCode = "+995" },
                new Country { Name = "Germany", PhoneCountryCode = "+49" },
                new Country { Name = "Ghana", PhoneCountryCode = "+233" },
                new Country { Name = "Gibraltar", PhoneCountryCode = "+350" },
                new Country { Name = "Greece", PhoneCountryCode = "+30" },
                new Country { Name = "Greenland", PhoneCountryCode = "+299" },
                new Country { Name = "Grenada", PhoneCountryCode = "+1-473" },
                new Country { Name = "Guadeloupe", PhoneCountryCode = "+590" },
                new Country { Name = "Guam", PhoneCountryCode = "+1-671" },
                new Country { Name = "Guatemala", PhoneCountryCode = "+502" },
                new Country { Name = "Guernsey", PhoneCountryCode = "+44" },
                new Country { Name = "Guinea", PhoneCountryCode = "+224" },
                new Country { Name = "Guinea-Bissau", PhoneCountryCode = "+245" },
                new Country { Name = "Guyana", PhoneCountryCode = "+592" },
                new Country { Name = "Haiti", PhoneCountryCode = "+509" },
                new Country { Name = "Heard Island and McDonald Mcdonald Islands", PhoneCountryCode = "+672" },
                new Country { Name = "Holy See (Vatican City State)", PhoneCountryCode = "+379" },
                new Country { Name = "Honduras", PhoneCountryCode = "+504" },
                new Country { Name = "Hong Kong", PhoneCountryCode = "+852" },
                new Country { Name = "Hungary", PhoneCountryCode = "+36" },
                new Country { Name = "Iceland", PhoneCountryCode = "+354" },
                new Country { Name = "India", PhoneCountryCode = "+91" },
                new Country { Name = "Indonesia", PhoneCountryCode = "+62" },
                new Country { Name = "Iran, Islamic Republic of", PhoneCountryCode = "+98" },
                new Country { Name = "Iraq", PhoneCountryCode = "+964" },
                new Country { Name = "Ireland", PhoneCountryCode = "+353" },
                new Country { Name = "Isle of Man", PhoneCountryCode = "+44" },
                new Country { Name = "Israel", PhoneCountryCode = "+972" },
                new Country { Name = "Italy", PhoneCountryCode = "+39" },
                new Country { Name = "Jamaica", PhoneCountryCode = "+1-876" },
                new Country { Name = "Japan", PhoneCountryCode = "+81" },
                new Country { Name = "Jersey", PhoneCountryCode = "+44" },
                new Country { Name = "Jordan", PhoneCountryCode = "+962" },
                new Country { Name = "Kazakhstan", PhoneCountryCode = "+7" },
                new Country { Name = "Kenya", PhoneCountryCode = "+254" },
                new Country { Name = "Kiribati", PhoneCountryCode = "+686" },
                new Country { Name = "Korea, Democratic People's Republic of", PhoneCountryCode = "+850" },
                new Country { Name = "Korea, Republic of", PhoneCountryCode = "+82" },
                new Country { Name = "Kuwait", PhoneCountryCode = "+965" },
                new Country { Name = "Kyrgyzstan", PhoneCountryCode = "+996" },
                new Country { Name = "Lao People's Democratic Republic", PhoneCountryCode = "+856" },
                new Country { Name = "Latvia", PhoneCountryCode = "+371" },
                new Country { Name = "Lebanon", PhoneCountryCode = "+961" },
                new Country { Name = "Lesotho", PhoneCountryCode = "+266" },
                new Country { Name = "Liberia", PhoneCountryCode = "+231" },
                new Country { Name = "Libya", PhoneCountryCode = "+218" },
                new Country { Name = "Liechtenstein", PhoneCountryCode = "+423" },
                new Country { Name = "Lithuania", PhoneCountryCode = "+370" },
                new Country { Name = "Luxembourg", PhoneCountryCode = "+352" },
                new Country { Name = "Macao", PhoneCountryCode = "+853" },
                new Country { Name = "Macedonia, the Former Yugoslav Republic of", PhoneCountryCode = "+389" },
                new Country { Name = "Madagascar", PhoneCountryCode = "+261" },
                new Country { Name = "Malawi", PhoneCountryCode = "+265" },
                new Country { Name = "Malaysia", PhoneCountryCode = "+60" },
                new Country { Name = "Maldives", PhoneCountryCode = "+960" },
                new Country { Name = "Mali", PhoneCountryCode = "+223" },
                new Country { Name = "Malta", PhoneCountryCode = "+356" },
                new Country { Name = "Marshall Islands", PhoneCountryCode = "+692" },
                new Country { Name = "Martinique", PhoneCountryCode = "+596" },
                new Country { Name = "Mauritania", PhoneCountryCode = "+222" },
                new Country { Name = "Mauritius", PhoneCountryCode = "+230" },
                new Country { Name = "Mayotte", PhoneCountryCode = "+262" },
                new Country { Name = "Mexico", PhoneCountryCode = "+52" },
                new Country { Name = "Micronesia, Federated States of", PhoneCountryCode = "+691" },
                new Country { Name = "Moldova, Republic of", PhoneCountryCode = "+373" },
                new Country { Name = "Monaco", PhoneCountryCode = "+377" },
                new Country { Name = "Mongolia", PhoneCountryCode = "+976" },
                new Country { Name = "Montenegro", PhoneCountryCode = "+382" },
                new Country { Name = "Montserrat", PhoneCountryCode = "+1-664" },
                new Country { Name = "Morocco", PhoneCountryCode = "+212" },
                new Country { Name = "Mozambique", PhoneCountryCode = "+258" },
                new Country { Name = "Myanmar", PhoneCountryCode = "+95" },
                new Country { Name = "Namibia", PhoneCountryCode = "+264" },
                new Country { Name = "Nauru", PhoneCountryCode = "+674" },
                new Country { Name = "Nepal", PhoneCountryCode = "+977" },
                new Country { Name = "Netherlands", PhoneCountryCode = "+31" },
                new Country { Name = "New Caledonia", PhoneCountryCode = "+687" },
                new Country { Name = "New Zealand", PhoneCountryCode = "+64" },
                new Country { Name = "Nicaragua", PhoneCountryCode = "+505" },
                new Country { Name = "Niger", PhoneCountryCode = "+227" },
                new Country { Name = "Nigeria", PhoneCountryCode = "+234" },
                new Country { Name = "Niue", PhoneCountryCode = "+683" },
                new Country { Name = "Norfolk Island", PhoneCountryCode = "+672" },
                new Country { Name = "Northern Mariana Islands", PhoneCountryCode = "+1-670" },
                new Country { Name = "Norway", PhoneCountryCode = "+47" },
                new Country { Name = "Oman", PhoneCountryCode = "+968" },
                new Country { Name = "Pakistan", PhoneCountryCode = "+92" },
                new Country { Name = "Palau", PhoneCountryCode = "+680" },
                new Country { Name = "Palestine, State of", PhoneCountryCode = "+970" },
                new Country { Name = "Panama", PhoneCountryCode = "+507" },
                new Country { Name = "Papua New Guinea", PhoneCountryCode = "+675" },
                new Country { Name = "Paraguay", PhoneCountryCode = "+595" },
                new Country { Name = "Peru", PhoneCountryCode = "+51" },
                new Country { Name = "Philippines", PhoneCountryCode = "+63" },
                new Country { Name = "Pitcairn", PhoneCountryCode = "+870" },
                new Country { Name = "Poland", PhoneCountryCode = "+48" },
                new Country { Name = "Portugal", PhoneCountryCode = "+351" },
                new Country { Name = "Puerto Rico", PhoneCountryCode = "+1" },
                new Country { Name = "Qatar", PhoneCountryCode = "+974" },
                new Country { Name = "Romania", PhoneCountryCode = "+40" },
                new Country { Name = "Russian Federation", PhoneCountryCode = "+7" },
                new Country { Name = "Rwanda", PhoneCountryCode = "+250" },
                new Country { Name = "Reunion", PhoneCountryCode = "+262" },
                new Country { Name = "Saint Barthelemy", PhoneCountryCode = "+590" },
                new Country { Name = "Saint Helena", PhoneCountryCode = "+290" },
                new Country { Name = "Saint Kitts and Nevis", PhoneCountryCode = "+1-869" },
                new Country { Name = "Saint Lucia", PhoneCountryCode = "+1-758" },
                new Country { Name = "Saint Martin (French part)", PhoneCountryCode = "+590" },
                new Country { Name = "Saint Pierre and Miquelon", PhoneCountryCode = "+508" },
                new Country { Name = "Saint Vincent and the Grenadines", PhoneCountryCode = "+1-784" },
                new Country { Name = "Samoa", PhoneCountryCode = "+685" },
                new Country { Name = "San Marino", PhoneCountryCode = "+378" },
                new Country { Name = "Sao Tome and Principe", PhoneCountryCode = "+239" },
                new Country { Name = "Saudi Arabia", PhoneCountryCode = "+966" },
                new Country { Name = "Senegal", PhoneCountryCode = "+221" },
                new Country { Name = "Serbia", PhoneCountryCode = "+381" },
                new Country { Name = "Seychelles", PhoneCountryCode = "+248" },
                new Country { Name = "Sierra Leone", PhoneCountryCode = "+232" },
                new Country { Name = "Singapore", PhoneCountryCode = "+65" },
                new Country { Name = "Sint Maarten (Dutch part)", PhoneCountryCode = "+1-721" },
                new Country { Name = "Slovakia", PhoneCountryCode = "+421" },
                new Country { Name = "Slovenia", PhoneCountryCode = "+386" },
                new Country { Name = "Solomon Islands", PhoneCountryCode = "+677" },
                new Country { Name = "Somalia", PhoneCountryCode = "+252" },
                new Country { Name = "South Africa", PhoneCountryCode = "+27" },
                new Country { Name = "South Georgia and the South Sandwich Islands", PhoneCountryCode = "+500" },
                new Country { Name = "South Sudan", PhoneCountryCode = "+211" },
                new Country { Name = "Spain", PhoneCountryCode = "+34" },
                new Country { Name = "Sri Lanka", PhoneCountryCode = "+94" },
                new Country { Name = "Sudan", PhoneCountryCode = "+249" },
                new Country { Name = "Suriname", PhoneCountryCode = "+597" },
                new Country { Name = "Svalbard and Jan Mayen", PhoneCountryCode = "+47" },
                new Country { Name = "Swaziland", PhoneCountryCode = "+268" },
                new Country { Name = "Sweden", PhoneCountryCode = "+46" },
                new Country { Name = "Switzerland", PhoneCountryCode = "+41" },
                new Country { Name = "Syrian Arab Republic", PhoneCountryCode = "+963" },
                new Country { Name = "Taiwan, Province of China", PhoneCountryCode = "+886" },
                new Country { Name = "Tajikistan", PhoneCountryCode = "+992" },
                new Country { Name = "United Republic of Tanzania", PhoneCountryCode = "+255" },
                new Country { Name = "Thailand", PhoneCountryCode = "+66" },
                new Country { Name = "Timor-Leste", PhoneCountryCode = "+670"},
                new Country { Name = "Togo", PhoneCountryCode = "+228" },
                new Country { Name = "Tokelau", PhoneCountryCode = "+690" },
                new Country { Name = "Tonga", PhoneCountryCode = "+676" },
                new Country { Name = "Trinidad and Tobago", PhoneCountryCode = "+1-868" },
                new Country { Name = "Tunisia", PhoneCountryCode = "+216" },
                new Country { Name = "Turkey", PhoneCountryCode = "+90" },
                new Country { Name = "Turkmenistan", PhoneCountryCode = "+993" },
                new Country { Name = "Turks and Caicos Islands", PhoneCountryCode = "+1-649" },
                new Country { Name = "Tuvalu", PhoneCountryCode = "+688" },
                new Country { Name = "Uganda", PhoneCountryCode = "+256" },
                new Country { Name = "Ukraine", PhoneCountryCode = "+380" },
                new Country { Name = "United Arab Emirates", PhoneCountryCode = "+971" },
                new Country { Name = "United Kingdom", PhoneCountryCode = "+44" },
                new Country { Name = "United States", PhoneCountryCode = "+1" },
                new Country { Name = "United States Minor Outlying Islands", PhoneCountryCode = "+1" },
                new Country { Name = "Uruguay", PhoneCountryCode = "+598" },
                new Country { Name = "Uzbekistan", PhoneCountryCode = "+998" },
                new Country { Name = "Vanuatu", PhoneCountryCode = "+678" },
                new Country { Name = "Venezuela", PhoneCountryCode = "+58" },
                new Country { Name = "Viet Nam", PhoneCountryCode = "+84" },
                new Country { Name = "British Virgin Islands", PhoneCountryCode = "+1-284" },
                new Country { Name = "US Virgin Islands", PhoneCountryCode = "+1-340" },
                new Country { Name = "Wallis and Futuna", PhoneCountryCode = "+681" },
                new Country { Name = "Western Sahara", PhoneCountryCode = "+212" },
                new Country { Name = "Yemen", PhoneCountryCode = "+967" },
                new Country { Name = "Zambia", PhoneCountryCode = "+260" },
                new Country { Name = "Zimbabwe", PhoneCountryCode = "+263" }
            };
        }

        /// <summary>
        /// Goes back with null parameters, so the previous page gets no "CountryCode" entry. The
        /// missing key is what separates this path from CountrySelected.
        /// </summary>
        async void NavigateBack()
        {
            // This clears the same shared flag as CountrySelected. The selection command is
            // disabled too while this navigation runs.
            CanExecuteCommand = false;
            // The true flag matches the one CountrySelected passes, so this page closes the same
            // way whether the user picks a code or leaves without one.
            await NavigationService.GoBackAsync(null, true);
            // Re-enables both commands once the navigation has completed.
            CanExecuteCommand = true;
        }
    }
}
