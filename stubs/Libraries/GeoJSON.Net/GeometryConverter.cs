// Stand-in for GeoJSON.Net's JSON converters: geometries as {"type":…,"coordinates":…} with positions as [longitude, latitude].
using System;
using System.Linq;
using GeoJSON.Net.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GeoJSON.Net
{
    internal class GeometryConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => typeof(IGeometryObject).IsAssignableFrom(objectType);

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value == null)
            {
                writer.WriteNull();
                return;
            }
            JToken coordinates;
            switch (value)
            {
                case Point point:
                    coordinates = Write(point.Coordinates);
                    break;
                case LineString lineString:
                    coordinates = Write(lineString);
                    break;
                default:
                    coordinates = new JArray(((Polygon)value).Coordinates.Select(Write));
                    break;
            }
            new JObject { ["type"] = value.GetType().Name, ["coordinates"] = coordinates }.WriteTo(writer);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }
            var json = JObject.Load(reader);
            var coordinates = json["coordinates"];
            // Only Point, LineString and Polygon are read in this stub, unlike GeoJSON.Net, which
            // also reads MultiPoint, MultiLineString, MultiPolygon and GeometryCollection.
            switch ((string)json["type"])
            {
                case "Point":
                    return new Point(ReadPosition(coordinates));
                case "LineString":
                    return ReadLineString(coordinates);
                case "Polygon":
                    return new Polygon(coordinates.Select(ReadLineString));
                default:
                    throw new JsonSerializationException("Unsupported GeoJSON geometry type: " + json["type"]);
            }
        }

        /// <summary>
        /// Positions are written with two numbers only, unlike GeoJSON.Net, which appends altitude
        /// as a third when it has one.
        /// </summary>
        private static JArray Write(IPosition position) => new JArray(position.Longitude, position.Latitude);

        private static JArray Write(LineString lineString) => new JArray(lineString.Coordinates.Select(Write));

        private static IPosition ReadPosition(JToken token) => new Position((double)token[1], (double)token[0]);

        private static LineString ReadLineString(JToken token) => new LineString(token.Select(ReadPosition));
    }
}
