/*
 * Mutable latitude/longitude pair for map code that can be converted to the shared Coordinate
 * model.
 */
using Shared.Forms.Models;

namespace SharedForms.Controls
{
    /// <summary>
    /// A point on the map.
    /// </summary>
    public class Position
    {
        public Position()
        {
        }

        public Position(double lat, double lng)
        {
            Lat = lat;
            Long = lng;
        }

        public double Lat { get; set; }
        public double Long { get; set; }

        /// <summary>
        /// Builds a new Coordinate on each call; later changes to Lat or Long do not reach it.
        /// </summary>
        public Coordinate ToCoordinate()
        {
            return new Coordinate { Latitude = Lat, Longitude = Long };
        }
    }
}
