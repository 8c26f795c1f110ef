using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Naxam.Mapbox;
using Newtonsoft.Json.Linq;
using Shared.Forms.Models;
using SharedForms.Models.Enums;
using SharedForms.ViewModels;
using Xamarin.Essentials;
using Position = SharedForms.Controls.Position;

namespace SharedForms.Services
{
    /// <summary>
    /// Address search and routes from Mapbox. The Mapbox address and access token are read from the
    /// preferences on every call, so they can be changed while the app runs.
    /// </summary>
    public class MapboxService
    {
        private readonly HttpClient httpClient = new HttpClient();

        /// <summary>
        /// Searches addresses near the given position. Returns null when the search failed.
        /// </summary>
        public async Task<IEnumerable<AddressViewModel>> GetAutocompleteFor(string searchText, LatLng proximity)
        {
            var result = await GetJson($"geocoding/v5/mapbox.places/{Uri.EscapeDataString(searchText)}.json?proximity={Format(proximity.Long)},{Format(proximity.Lat)}");

            return result?["features"]?.Select(feature => new AddressViewModel
            {
                Address = ToAddress(feature),
                AddressItemType = feature["place_type"].Values<string>().Contains("poi") ? AddressItemType.POI : AddressItemType.StreetAddress
            }).ToList();
        }

        /// <summary>
        /// Looks up the street address nearest to the given position. Returns null when none was
        /// found or the lookup failed.
        /// </summary>
        public async Task<AddressViewModel> ReverseGeocode(LatLng position)
        {
            var result = await GetJson($"geocoding/v5/mapbox.places/{Format(position.Long)},{Format(position.Lat)}.json?types=address");
            var feature = result?["features"]?.FirstOrDefault();
            if (feature == null)
                return null;

            var address = ToAddress(feature);
            address.Source = AddressSource.ReverseGeocode;
            return new AddressViewModel { Address = address, AddressItemType = AddressItemType.StreetAddress };
        }

        /// <summary>
        /// Gets the driving route between two addresses. Returns null when either address is
        /// missing or no route was found.
        /// </summary>
        public async Task<RoutePolyline> GetRoutePolyAnnotation(AddressViewModel origin, AddressViewModel destination)
        {
            if (origin?.Address == null || destination?.Address == null)
                return null;

            var from = origin.Address.LatLng;
            var to = destination.Address.LatLng;
            var result = await GetJson($"directions/v5/mapbox/driving/{Format(from.Long)},{Format(from.Lat)};{Format(to.Long)},{Format(to.Lat)}?geometries=polyline");
            var geometry = (string)result?["routes"]?.FirstOrDefault()?["geometry"];

            return geometry == null ? null : new RoutePolyline { Coordinates = DecodePolylineString(geometry) };
        }

        /// <summary>
        /// Decodes an encoded polyline (precision 5): each point is the latitude and longitude
        /// difference from the previous one, in 1e-5 degrees.
        /// </summary>
        public IEnumerable<Position> DecodePolylineString(string encodedPolyline)
        {
            var positions = new List<Position>();
            int index = 0, lat = 0, lng = 0;

            while (index < encodedPolyline.Length)
            {
                lat += NextPolylineValue(encodedPolyline, ref index);
                lng += NextPolylineValue(encodedPolyline, ref index);
                positions.Add(new Position(lat / 1e5, lng / 1e5));
            }

            return positions;
        }

        private static int NextPolylineValue(string encodedPolyline, ref int index)
        {
            int result = 0, shift = 0, chunk;
            do
            {
                chunk = encodedPolyline[index++] - 63;
                result |= (chunk & 0x1f) << shift;
                shift += 5;
            } while (chunk >= 0x20);

            return (result & 1) != 0 ? ~(result >> 1) : result >> 1;
        }

        private static OldAddress ToAddress(JToken feature)
        {
            var context = feature["context"]?.ToDictionary(c => ((string)c["id"]).Split('.')[0], c => (string)c["text"]) ?? new Dictionary<string, string>();
            context.TryGetValue("postcode", out string postCode);
            context.TryGetValue("place", out string place);
            context.TryGetValue("locality", out string locality);
            context.TryGetValue("country", out string country);

            return new OldAddress
            {
                Source = AddressSource.Autocomplete,
                PlaceID = (string)feature["id"],
                StreetName = (string)feature["text"],
                HouseNumber = (string)feature["address"],
                PostCode = postCode,
                Municipality = place,
                PostalLocality = place,
                District = locality ?? place,
                Country = country,
                Location = Format((double)feature["center"][1]) + "," + Format((double)feature["center"][0])
            };
        }

        /// <summary>
        /// Returns null when Mapbox cannot be reached or does not answer with success.
        /// </summary>
        private async Task<JObject> GetJson(string pathAndQuery)
        {
            var endpoint = Preferences.Get("MapboxEndpointPreference", "https://api.mapbox.com/");
            var token = Preferences.Get("MapboxAccessTokenPreference", "");

            try
            {
                var response = await httpClient.GetAsync(endpoint + pathAndQuery + "&access_token=" + Uri.EscapeDataString(token));
                return response.IsSuccessStatusCode ? JObject.Parse(await response.Content.ReadAsStringAsync()) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string Format(double value) => value.ToString(CultureInfo.InvariantCulture);
    }
}
