/*
 * Holds an address split into parts together with its coordinates, and renders it either as
 * readable text or as an invariant-culture "lat,lng" pair.
 */
using System.Globalization;

namespace Shared.Forms.Models
{
    public class SegmentedOffersAddress
    {
        /// <summary>
        /// This is actually the "SearchString"
        /// </summary>
        public string FriendlyName { get; set; }

        public string StreetName { get; set; }

        public string HouseNumber { get; set; }

        public string HouseLetter { get; set; }

        public string District { get; set; }

        public string ZipCode { get; set; }

        public string City { get; set; }

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public override string ToString()
        {
            // Because ?? binds looser than +, a non-null FriendlyName is returned as is;
            // otherwise, for example, "Main St", "4", null, "0150" and "Centre" give "Main St 4,
            // 0150 Centre".
            return FriendlyName ?? StreetName + " " + (HouseNumber ?? string.Empty) + (HouseLetter ?? string.Empty) + ", " + ZipCode + " " + District;
        }

        public string ToLatLngString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0},{1}", Latitude, Longitude);
        }
    }
}
