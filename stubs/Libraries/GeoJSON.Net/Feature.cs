// Stand-in for GeoJSON.Net's Feature and FeatureCollection, in their GeoJSON shape under Newtonsoft.Json.
using System.Collections.Generic;
using GeoJSON.Net.Geometry;
using Newtonsoft.Json;

namespace GeoJSON.Net.Feature
{
    public class Feature : IGeoJSONObject
    {
        /// <summary>
        /// No id is taken or written here, unlike GeoJSON.Net, whose Feature also accepts an
        /// optional id and writes it as "id".
        /// </summary>
        [JsonConstructor]
        public Feature(IGeometryObject geometry, IDictionary<string, object> properties = null)
        {
            Geometry = geometry;
            Properties = properties ?? new Dictionary<string, object>();
        }

        [JsonProperty("type", Order = 0)]
        private string Type => "Feature";

        [JsonProperty("geometry", Order = 1)]
        [JsonConverter(typeof(GeometryConverter))]
        public IGeometryObject Geometry { get; }

        [JsonProperty("properties", Order = 2)]
        public IDictionary<string, object> Properties { get; }
    }

    public class FeatureCollection : IGeoJSONObject
    {
        [JsonConstructor]
        public FeatureCollection(List<Feature> features)
        {
            Features = features ?? new List<Feature>();
        }

        [JsonProperty("type", Order = 0)]
        private string Type => "FeatureCollection";

        [JsonProperty("features", Order = 1)]
        public List<Feature> Features { get; }
    }
}
