/*
 * Describes a country by name and phone code; SortIndex throws on an empty or null Name.
 */
namespace Shared.Forms.Models
{
    public class Country
    {
        public string Name { get; set; }

        public string PhoneCountryCode { get; set; }

        public string SortIndex => Name[0].ToString();

        public string FullName => Name + " " + PhoneCountryCode;
    }
}
