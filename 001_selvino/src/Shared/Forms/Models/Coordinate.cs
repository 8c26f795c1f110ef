/*
 * Holds a latitude/longitude pair that JSON maps to "Lat" and "Lng", and formats it as text with
 * the invariant culture, so the decimal separator is a dot whatever the device locale.
 */
using System.Globalization;
using Newtonsoft.Json;

namespace Shared.Forms.Models
{
    public class Coordinate
    {
        /// <summary>
        /// Latitude value.
        /// </summary>
        [JsonProperty("Lat")]
        public double Latitude { get; set; }

        /// <summary>
        /// Longitude value.
        /// </summary>
        [JsonProperty("Lng")]
        public double Longitude { get; set; }

        public override string ToString()
        {
            return Latitude.ToString(CultureInfo.InvariantCulture) + "," + Longitude.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds a closed five-point ring of "longitude latitude" pairs, the reverse of ToString's
        /// order, that starts and ends at the minimum-longitude, minimum-latitude corner; longitude
        /// spreads twice the radius, so the default 0.0005 gives a box 0.002 wide and 0.001 tall.
        /// </summary>
        public string ToSquareCoverageWithRadius(double radius = 0.0005)
        {
            return (Longitude - (radius * 2)).ToString(CultureInfo.InvariantCulture) + " " + (Latitude - radius).ToString(CultureInfo.InvariantCulture) + ","
                    + (Longitude + radius * 2).ToString(CultureInfo.InvariantCulture) + " " + (Latitude - radius).ToString(CultureInfo.InvariantCulture) + ","
                    + (Longitude + radius * 2).ToString(CultureInfo.InvariantCulture) + " " + (Latitude + radius).ToString(CultureInfo.InvariantCulture) + ","
                    + (Longitude - radius * 2).ToString(CultureInfo.InvariantCulture) + " " + (Latitude + radius).ToString(CultureInfo.InvariantCulture) + ","
                    + (Longitude - radius * 2).ToString(CultureInfo.InvariantCulture) + " " + (Latitude - radius).ToString(CultureInfo.InvariantCulture);
        }
    }
}
