namespace Shared.Forms.Models
{
    /// <summary>
    /// The stop of a driver instruction.
    /// </summary>
    public class Address
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public string SuperFriendlyName { get; set; }
    }
}
