using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using SharedForms.Controls;

namespace Shared.Forms.Models
{
    /// <summary>
    /// A service zone or meeting point.
    /// </summary>
    public class Zone
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool IsMeetingPoint { get; set; }
        public OldAddress Address { get; set; }

        /// <summary>
        /// The outline as "lng lat,lng lat,...".
        /// </summary>
        public string Coverage { get; set; }

        public List<Guid> ConnectedZones { get; set; }

        /// <summary>
        /// The outline read from Coverage; null when there is none.
        /// </summary>
        [JsonIgnore]
        public List<Position> CoveragePositions => string.IsNullOrEmpty(Coverage) ? null : Coverage
            .Split(',')
            .Select(point => point.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            .Select(lngLat => new Position(double.Parse(lngLat[1], CultureInfo.InvariantCulture), double.Parse(lngLat[0], CultureInfo.InvariantCulture)))
            .ToList();
    }
}
