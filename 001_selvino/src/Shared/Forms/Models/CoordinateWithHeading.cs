using System.Globalization;

namespace Shared.Forms.Models
{
    /// <summary>
    /// ToString gives "lat,lng,heading" using invariant culture, for example "59.7,10.2,180".
    /// </summary>
    public class CoordinateWithHeading : Coordinate
    {
        /// <summary>
        /// Heading in degrees. 180 is pointing south.
        /// </summary>
        public double Heading { get; set; }

        public override string ToString()
        {
            return base.ToString() + "," + Heading.ToString(CultureInfo.InvariantCulture);
        }
    }
}
