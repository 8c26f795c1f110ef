// Stand-in for the Mapbox geocoding (search and reverse, over the address list in Data/addresses.json) and directions (straight legs) paths that MapboxService calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace BookingApi
{
    public static class MapboxEndpoints
    {
        public static void Map(WebApplication app, Store store)
        {
            // "{text}.json" searches; "{lng},{lat}.json" looks up the nearest address.
            app.MapGet("/geocoding/v5/mapbox.places/{query}", (string query, string proximity) =>
            {
                query = query.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? query.Substring(0, query.Length - 5) : query;
                var reverse = Point(query);
                IEnumerable<AddressData> found;
                if (reverse != null)
                {
                    found = store.Addresses.OrderBy(a => Geo.Km(reverse.Value.Lat, reverse.Value.Lng, a.Lat, a.Lng)).Take(1);
                }
                else
                {
                    var words = Words(query);
                    var near = Point(proximity ?? "");
                    // Every word must begin a word of the address; whole-word matches rank first, then nearness.
                    found = store.Addresses
                        .Select(a => (Address: a, Words: Words(Text(a))))
                        .Where(x => words.Length > 0 && words.All(w => x.Words.Any(t => t.StartsWith(w))))
                        .OrderByDescending(x => words.Count(w => x.Words.Contains(w)))
                        .ThenBy(x => near == null ? 0 : Geo.Km(near.Value.Lat, near.Value.Lng, x.Address.Lat, x.Address.Lng))
                        .Select(x => x.Address)
                        .Take(5);
                }
                return new { type = "FeatureCollection", query = new[] { query }, features = found.Select(Feature) };
            });

            // Coordinates "{lng},{lat};{lng},{lat}…": the route runs straight from point to point.
            app.MapGet("/directions/v5/mapbox/driving/{coordinates}", (string coordinates) =>
            {
                var points = coordinates.Split(';').Select(Point).ToList();
                if (points.Count < 2 || points.Any(p => p == null))
                {
                    return Results.Json(new { code = "InvalidInput", message = "Coordinates must be lng,lat pairs separated by ';'." }, statusCode: 422);
                }
                double km = 0;
                for (var i = 1; i < points.Count; i++)
                {
                    km += Geo.Km(points[i - 1].Value.Lat, points[i - 1].Value.Lng, points[i].Value.Lat, points[i].Value.Lng);
                }
                return Results.Json(new
                {
                    routes = new[]
                    {
                        new { geometry = Geo.Encode(points.Select(p => p.Value)), duration = Math.Round(km / store.Settings.SpeedKmh * 3600, 1), distance = Math.Round(km * 1000, 1) }
                    },
                    code = "Ok"
                });
            });
        }

        private static string[] Words(string text) => text.ToLowerInvariant().Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);

        private static string Text(AddressData a) => (a.Name != null ? a.Name + ", " : "") + $"{a.Street} {a.HouseNumber}".Trim() + $", {a.PostCode} {a.City}";

        private static object Feature(AddressData a)
        {
            var isPoi = a.Name != null;
            var feature = new Dictionary<string, object>
            {
                { "id", a.Id },
                { "type", "Feature" },
                { "place_type", new[] { isPoi ? "poi" : "address" } },
                { "text", isPoi ? a.Name : a.Street },
                { "place_name", Text(a) + ", " + a.Country },
                { "center", new[] { a.Lng, a.Lat } },
                { "geometry", new { type = "Point", coordinates = new[] { a.Lng, a.Lat } } },
                { "context", new[] { new { id = "postcode." + a.PostCode, text = a.PostCode }, new { id = "place." + a.City.ToLowerInvariant(), text = a.City }, new { id = "country.no", text = a.Country } } }
            };
            if (!isPoi)
            {
                feature["address"] = a.HouseNumber;
            }
            return feature;
        }

        /// <summary>
        /// "lng,lat" as Mapbox writes points, or null.
        /// </summary>
        private static (double Lat, double Lng)? Point(string text)
        {
            var parts = text.Split(',');
            return parts.Length == 2 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lng) && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
                ? (lat, lng)
                : null;
        }
    }
}
