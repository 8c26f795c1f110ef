using System;

namespace Shared.Forms.Models
{
    /// <summary>
    /// A driving route as an encoded polyline, with its driving time.
    /// </summary>
    public class DriverRouteWithDuration
    {
        public string Polyline { get; set; }
        public TimeSpan Duration { get; set; }
    }
}
