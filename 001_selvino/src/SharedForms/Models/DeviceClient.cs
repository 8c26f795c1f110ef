using System;

namespace SharedForms.Models
{
    /// <summary>
    /// The OAuth client this device registered with "clients".
    /// </summary>
    public class DeviceClient
    {
        public Guid ClientId { get; set; }
        public string ClientName { get; set; }
        public string ClientSecret { get; set; }
    }
}
