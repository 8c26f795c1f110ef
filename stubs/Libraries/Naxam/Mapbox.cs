// Stand-in for Naxam.Mapbox.Forms' geometry and camera types (namespace Naxam.Mapbox): plain data, nothing is drawn.
using System.Collections.Generic;
using System.Linq;
using GeoJSON.Net;
using Naxam.Mapbox.Layers;
using Naxam.Mapbox.Sources;
using Xamarin.Forms;

namespace Naxam.Mapbox
{
    public struct LatLng
    {
        public LatLng(double lat, double lng)
        {
            Lat = lat;
            Long = lng;
        }

        public double Lat { get; }

        public double Long { get; }

        public static bool operator ==(LatLng left, LatLng right) => left.Lat == right.Lat && left.Long == right.Long;

        public static bool operator !=(LatLng left, LatLng right) => !(left == right);

        public override bool Equals(object obj) => obj is LatLng other && this == other;

        public override int GetHashCode() => (Lat, Long).GetHashCode();
    }

    public struct LatLngBounds
    {
        public LatLngBounds(LatLng southWest, LatLng northEast)
        {
            SouthWest = southWest;
            NorthEast = northEast;
        }

        public LatLng SouthWest { get; }

        public LatLng NorthEast { get; }

        public static LatLngBounds FromLatLngs(List<LatLng> latLngs)
        {
            return new LatLngBounds(
                new LatLng(latLngs.Min(x => x.Lat), latLngs.Min(x => x.Long)),
                new LatLng(latLngs.Max(x => x.Lat), latLngs.Max(x => x.Long)));
        }
    }

    public interface ICameraUpdate
    {
    }

    public struct CameraBounds : ICameraUpdate
    {
        public CameraBounds(LatLngBounds bounds, Thickness padding)
        {
            Bounds = bounds;
            Padding = padding;
        }

        public LatLngBounds Bounds { get; }

        public Thickness Padding { get; }
    }

    public class IconImageSource
    {
        public string Id { get; set; }

        public ImageSource Source { get; set; }
    }

    public interface IMapFunctions
    {
        bool AddSource(params Source[] sources);

        void RemoveSource(params string[] sourceIds);

        bool UpdateSource(string sourceId, IGeoJSONObject geoJsonObject);

        bool AddLayer(params Layer[] layers);

        bool AddLayerBelow(Layer layer, string layerId);

        bool AddLayerAbove(Layer layer, string layerId);

        bool UpdateLayer(Layer layer);

        void RemoveLayer(params string[] layerIds);

        StyleLayer[] GetLayers();

        void AddStyleImage(IconImageSource iconImageSource);

        void AnimateCamera(ICameraUpdate cameraUpdate, int durationInMillisecond = 300);
    }
}
