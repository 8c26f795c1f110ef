// Stand-in helper: straight-line geometry for the booking API and Mapbox stand-ins (distances, headings, encoded polylines).
using System;
using System.Collections.Generic;
using System.Text;

namespace BookingApi
{
    public static class Geo
    {
        /// <summary>
        /// Great-circle distance in kilometres.
        /// </summary>
        public static double Km(double lat1, double lng1, double lat2, double lng2)
        {
            var dLat = Rad(lat2 - lat1);
            var dLng = Rad(lng2 - lng1);
            var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Sin(dLng / 2) * Math.Sin(dLng / 2);
            return 6371 * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        }

        /// <summary>
        /// Compass heading in degrees from the first point toward the second.
        /// </summary>
        public static double Heading(double lat1, double lng1, double lat2, double lng2)
        {
            var y = Math.Sin(Rad(lng2 - lng1)) * Math.Cos(Rad(lat2));
            var x = Math.Cos(Rad(lat1)) * Math.Sin(Rad(lat2)) - Math.Sin(Rad(lat1)) * Math.Cos(Rad(lat2)) * Math.Cos(Rad(lng2 - lng1));
            return (Math.Atan2(y, x) * 180 / Math.PI + 360) % 360;
        }

        /// <summary>
        /// The point a fraction f (0..1) along the straight line between two points.
        /// </summary>
        public static (double Lat, double Lng) Between(double lat1, double lng1, double lat2, double lng2, double f)
        {
            f = Math.Clamp(f, 0, 1);
            return (lat1 + (lat2 - lat1) * f, lng1 + (lng2 - lng1) * f);
        }

        /// <summary>
        /// The point km kilometres from the given one in the given compass direction.
        /// </summary>
        public static (double Lat, double Lng) Offset(double lat, double lng, double km, double degrees)
        {
            var dLat = km / 111.2 * Math.Cos(Rad(degrees));
            var dLng = km / (111.2 * Math.Cos(Rad(lat))) * Math.Sin(Rad(degrees));
            return (lat + dLat, lng + dLng);
        }

        /// <summary>
        /// Google/Mapbox encoded polyline, precision 5.
        /// </summary>
        public static string Encode(IEnumerable<(double Lat, double Lng)> points)
        {
            var sb = new StringBuilder();
            long lastLat = 0, lastLng = 0;
            foreach (var p in points)
            {
                long lat = (long)Math.Round(p.Lat * 1e5), lng = (long)Math.Round(p.Lng * 1e5);
                EncodeValue(lat - lastLat, sb);
                EncodeValue(lng - lastLng, sb);
                lastLat = lat;
                lastLng = lng;
            }
            return sb.ToString();
        }

        private static void EncodeValue(long v, StringBuilder sb)
        {
            v = v < 0 ? ~(v << 1) : v << 1;
            while (v >= 0x20)
            {
                sb.Append((char)((0x20 | (v & 0x1f)) + 63));
                v >>= 5;
            }
            sb.Append((char)(v + 63));
        }

        private static double Rad(double d) => d * Math.PI / 180;
    }
}
