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
                    // A query with a number finds addresses; one without finds places and streets (no house number).
                    var candidates = words.Any(w => char.IsDigit(w[0])) ? store.Addresses : store.Addresses.Where(a => a.Name != null).Concat(Streets(store));
                    // Every word must begin a word of the address; whole-word matches rank first, then nearness.
                    found = candidates
                        .Select(a => (Address: a, Words: Words(Text(a))))
                        .Where(x => words.Length > 0 && words.All(w => x.Words.Any(t => t.StartsWith(w))))
                        .OrderByDescending(x => words.Count(w => x.Words.Contains(w)))
                        .ThenBy(x => near == null ? 0 : Geo.Km(near.Value.Lat, near.Value.Lng, x.Address.Lat, x.Address.Lng))
                        .Select(x => x.Address)
                        .Take(5);
                }
                return new { features = found.Select(Feature) };
            });

            // Coordinates "{lng},{lat};{lng},{lat}…": the route runs straight from point to point.
            app.MapGet("/directions/v5/mapbox/driving/{coordinates}", (string coordinates) =>
            {
                var points = coordinates.Split(';').Select(Point).ToList();
                if (points.Count < 2 || points.Any(p => p == null))
                {
                    return Results.StatusCode(422);
                }
                return Results.Json(new { routes = new[] { new { geometry = Geo.Encode(points.Select(p => p.Value)) } } });
            });
        }

        private static string[] Words(string text) => text.ToLowerInvariant().Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);

        private static string Text(AddressData a) => (a.Name != null ? a.Name + ", " : "") + $"{a.Street} {a.HouseNumber}".Trim() + $", {a.PostCode} {a.City}";

        /// <summary>
        /// Each street of the address list once, without a house number or postcode, at its addresses' middle.
        /// </summary>
        private static IEnumerable<AddressData> Streets(Store store) => store.Addresses
            .Where(a => a.Name == null)
            .GroupBy(a => (a.Street, a.City))
            .Select(g => new AddressData { Id = g.First().Id + ".street", Street = g.Key.Street, City = g.Key.City, Country = g.First().Country, Lat = g.Average(a => a.Lat), Lng = g.Average(a => a.Lng) });

        private static object Feature(AddressData a)
        {
            var isPoi = a.Name != null;
            var context = new[] { ("postcode", a.PostCode), ("place", a.City), ("country", a.Country) }.Where(c => c.Item2 != null);
            var feature = new Dictionary<string, object>
            {
                { "id", a.Id },
                { "place_type", new[] { isPoi ? "poi" : "address" } },
                { "text", isPoi ? a.Name : a.Street },
                { "center", new[] { a.Lng, a.Lat } },
                { "context", context.Select(c => new { id = c.Item1 + "." + c.Item2.ToLowerInvariant(), text = c.Item2 }) }
            };
            if (!isPoi && a.HouseNumber != null)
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
