namespace Shared.Forms.Models
{
    /// <summary>
    /// Position of the tracked car. Heading is in degrees and may be NaN when unknown.
    /// </summary>
    public class TrackingCallback
    {
        public double Lat { get; set; }

        public double Lng { get; set; }

        public double Heading { get; set; }
    }
}
