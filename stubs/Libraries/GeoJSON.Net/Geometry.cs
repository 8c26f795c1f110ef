// Stand-in for GeoJSON.Net's geometry types: positions, Point, LineString and Polygon, written and read in their GeoJSON shape.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json;

namespace GeoJSON.Net
{
    public interface IGeoJSONObject
    {
    }
}

namespace GeoJSON.Net.Geometry
{
    public interface IGeometryObject : IGeoJSONObject
    {
    }

    public interface IPosition
    {
        double Latitude { get; }

        double Longitude { get; }
    }

    public class Position : IPosition
    {
        public Position(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }

        public double Longitude { get; }
    }

    [JsonConverter(typeof(GeometryConverter))]
    public class Point : IGeometryObject
    {
        public Point(IPosition coordinates)
        {
            Coordinates = coordinates;
        }

        public IPosition Coordinates { get; }
    }

    [JsonConverter(typeof(GeometryConverter))]
    public class LineString : IGeometryObject
    {
        /// <summary>
        /// There is no count check in this stub, unlike GeoJSON.Net, which throws when given fewer
        /// than two positions.
        /// </summary>
        public LineString(IEnumerable<IPosition> coordinates)
        {
            Coordinates = coordinates.ToList().AsReadOnly();
        }

        /// <summary>
        /// Each array is read as [longitude, latitude]; a third value, which GeoJSON.Net keeps as
        /// altitude, is dropped here.
        /// </summary>
        public LineString(IEnumerable<IEnumerable<double>> coordinates)
            : this(coordinates.Select(x => x.ToList()).Select(x => (IPosition)new Position(x[1], x[0])))
        {
        }

        public ReadOnlyCollection<IPosition> Coordinates { get; }
    }

    [JsonConverter(typeof(GeometryConverter))]
    public class Polygon : IGeometryObject
    {
        /// <summary>Each ring must be closed (last position equal to the first) with at least 4 positions.</summary>
        public Polygon(IEnumerable<LineString> coordinates)
        {
            Coordinates = coordinates.ToList().AsReadOnly();
            foreach (var ring in Coordinates)
            {
                var first = ring.Coordinates.FirstOrDefault();
                var last = ring.Coordinates.LastOrDefault();
                if (ring.Coordinates.Count < 4 || first.Latitude != last.Latitude || first.Longitude != last.Longitude)
                {
                    throw new ArgumentException("All elements must be closed LineStrings with 4 or more positions.", nameof(coordinates));
                }
            }
        }

        public ReadOnlyCollection<LineString> Coordinates { get; }
    }
}
