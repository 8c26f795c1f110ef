using System;
using System.Globalization;
using System.Linq;
using System.Resources;
using selvino.Resources;

namespace SharedForms.Resources
{
    public static class LocalizationHelper
    {
        // App.ConfigureBrand sets Culture only on the running brand's table (and on Strings), so
        // the brand table is the one whose Culture is set.
        private static readonly (Func<CultureInfo> Culture, ResourceManager Manager)[] BrandTables =
        {
            (() => Velvelio_Strings.Culture, Velvelio_Strings.ResourceManager),
            (() => TaxiGarnevan_Strings.Culture, TaxiGarnevan_Strings.ResourceManager),
            (() => TaxiMelrobex_String.Culture, TaxiMelrobex_String.ResourceManager),
            (() => DallelinTaxi_Strings.Culture, DallelinTaxi_Strings.ResourceManager),
            (() => PrireDex_Strings.Culture, PrireDex_Strings.ResourceManager),
            (() => Welviza_Strings.Culture, Welviza_Strings.ResourceManager),
            (() => BriroLia_Strings.Culture, BriroLia_Strings.ResourceManager),
            (() => NorviriaDriver_Strings.Culture, NorviriaDriver_Strings.ResourceManager),
            (() => BranetoTaxi_Strings.Culture, BranetoTaxi_Strings.ResourceManager),
            (() => Brisavio_Strings.Culture, Brisavio_Strings.ResourceManager),
            (() => Torvanix_Strings.Culture, Torvanix_Strings.ResourceManager),
            (() => Zenvitra_Strings.Culture, Zenvitra_Strings.ResourceManager),
            (() => PelvenixPlass_Strings.Culture, PelvenixPlass_Strings.ResourceManager),
            (() => MirirenFleks_Strings.Culture, MirirenFleks_Strings.ResourceManager),
            (() => Quavotra_Strings.Culture, Quavotra_Strings.ResourceManager),
            (() => Miritec_Strings.Culture, Miritec_Strings.ResourceManager),
            (() => Selbera_Strings.Culture, Selbera_Strings.ResourceManager),
        };

        /// <summary>
        /// The brand's text where its table has the key, else the shared one; a key found nowhere
        /// comes back as itself, since callers pass the result straight to dialogs that need text.
        /// </summary>
        public static string GetLocalizedString(string key)
        {
            var brand = BrandTables.FirstOrDefault(t => t.Culture() != null);
            return brand.Manager?.GetString(key, brand.Culture())
                ?? Strings.ResourceManager.GetString(key, Strings.Culture)
                ?? key;
        }
    }
}
