using System;
using System.Globalization;
using Naxam.Mapbox;
using Newtonsoft.Json;
using SharedForms.Controls;

namespace Shared.Forms.Models
{
    /// <summary>
    /// Address model in the older format. Its position is held as text in Location and parsed each
    /// time it is read.
    /// </summary>
    public class OldAddress
    {
        /// <summary>
        /// The source of the address.
        /// </summary>
        public AddressSource Source { get; set; }

        /// <summary>
        /// This is the foreign key and root ID for the place used by match service.
        /// </summary>
        public string PlaceID { get; set; }

        // FKEY TripPointAddressID - this is the root ID for both endpoint and tripPoint, so
        // if there's an endpoint that is part of a route, it must be related
        public string TripPointID { get; set; }

        /// <summary>
        /// Specific address name.
        /// </summary>
        public string SpecificAddress { get; set; }

        /// <summary>
        /// Street name.
        /// </summary>
        public string StreetName { get; set; }

        /// <summary>
        /// House number.
        /// </summary>
        public string HouseNumber { get; set; }

        /// <summary>
        /// House letter.
        /// </summary>
        public string HouseLetter { get; set; }

        /// <summary>
        /// Gets or sets the Municipality for the address.
        /// </summary>
        public string Municipality { get; set; }

        /// <summary>
        /// Gets or sets the name of the city part/district of the address.
        /// </summary>
        public string District { get; set; }

        /// <summary>
        /// The post code
        /// </summary>
        public string PostCode { get; set; }

        /// <summary>
        /// Station for if it is of address type BusStop | TrainStop
        /// </summary>
        public string RouteStation { get; set; }

        /// <summary>
        /// The country
        /// </summary>
        public string Country { get; set; }

        /// <summary>
        /// Postal locality i.e. TROMSØ, OSLO, etc.
        /// </summary>
        public string PostalLocality { get; set; }

        /// <summary>
        /// Gets or sets the location as a string where the lattitude and longitude is separated by a comma.
        /// Example for Drammen city sentrum: 59.744300842285156,10.184499740600586
        /// </summary>
        public string Location { get; set; }

        /// <summary>
        /// Friendly version of the address so that it is display in apps.
        /// </summary>
        public string FriendlyName => SpecificAddress ?? StreetName + " " + HouseNumber + HouseLetter;

        /// <summary>
        /// Gets the location as a coordinate.
        /// </summary>
        [JsonIgnore]
        public Coordinate LocationCoordinate => new Coordinate { Latitude = LatLng.Lat, Longitude = LatLng.Long };

        /// <summary>
        /// Each of these properties parses Location again when read. They throw if Location is null
        /// or has fewer than two parts.
        /// </summary>
        [JsonIgnore]
        public Position Position => new Position { Lat = LatLng.Lat, Long = LatLng.Long };
        [JsonIgnore]
        public LatLng LatLng
        {
            get
            {
                // Accepts either ',' or ';' as the separator, and empty pieces are skipped. For
                // example "59.74;10.18" gives lat 59.74 and lng 10.18. Any extra parts are
                // ignored.
                string[] parts = Location.Split(new[] { ",", ";" }, StringSplitOptions.RemoveEmptyEntries);

                if (parts.Length < 2)
                {
                    throw new ArgumentException("The string was in an invalid format");
                }

                // Parsing uses invariant culture, so the decimal point must be '.'. A value like
                // "59,74" would be split apart as if it were two numbers.
                var lat = double.Parse(parts[0], CultureInfo.InvariantCulture);
                var lng = double.Parse(parts[1], CultureInfo.InvariantCulture);
                return new LatLng(lat, lng);
            }
        }
    }
}
