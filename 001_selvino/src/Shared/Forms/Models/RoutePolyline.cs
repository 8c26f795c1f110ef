using System.Collections.Generic;
using SharedForms.Controls;

namespace Shared.Forms.Models
{
    /// <summary>
    /// A route as the list of positions along it.
    /// </summary>
    public class RoutePolyline
    {
        public IEnumerable<Position> Coordinates { get; set; }
    }
}
