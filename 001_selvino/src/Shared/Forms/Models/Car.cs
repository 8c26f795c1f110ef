using Naxam.Mapbox;
using SharedForms.Controls;

namespace Shared.Forms.Models
{
    /// <summary>
    /// Represents a car with its position and waiting time.
    /// </summary>
    public class Car
    {
        /// <summary>
        /// Gets or sets the coordinates (lat/long).
        /// </summary>
        public CoordinateWithHeading Coordinate { get; set; }


        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        /// <summary>
        /// Waiting time in seconds.
        /// </summary>
        public double WaitingTime { get; set; }
    }
}
