namespace SharedForms.Models
{
    /// <summary>
    /// An address the user has travelled from or to, as "me/allLatestAddresses" sends it.
    /// </summary>
    public class RecentAddressModel
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public string StreetName { get; set; }
        public string HouseNumber { get; set; }
        public string SpecificStreet { get; set; }
        public string ZipCode { get; set; }
        public string Municipality { get; set; }
    }
}
