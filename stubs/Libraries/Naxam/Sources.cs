// Stand-in for Naxam.Mapbox.Forms' map sources: the GeoJSON data and options as set.
using GeoJSON.Net;

namespace Naxam.Mapbox.Sources
{
    public abstract class Source
    {
        public string Id { get; set; }
    }

    public class GeoJsonSource : Source
    {
        public GeoJsonSource()
        {
        }

        public GeoJsonSource(string id, IGeoJSONObject data)
        {
            Id = id;
            Data = data;
        }

        public IGeoJSONObject Data { get; set; }

        public GeoJsonOptions Options { get; set; }
    }

    public class GeoJsonOptions
    {
        public bool? LineMetrics { get; set; }
    }
}
