// Stand-in for Naxam.Mapbox.Forms' MapStyle (namespace Naxam.Controls.Forms): the style a map loads, by its URL.
namespace Naxam.Controls.Forms
{
    public class MapStyle
    {
        public static readonly MapStyle STREETS = new MapStyle("mapbox://styles/mapbox/streets-v11");

        public MapStyle(string urlString)
        {
            UrlString = urlString;
        }

        public string UrlString { get; }
    }
}
