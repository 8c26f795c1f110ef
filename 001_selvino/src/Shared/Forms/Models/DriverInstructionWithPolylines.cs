using System.Collections.Generic;

namespace Shared.Forms.Models
{
    /// <summary>
    /// The driver's current instructions and the encoded route polylines between them. A new one
    /// is empty, with empty lists, as an empty result must be.
    /// </summary>
    public class DriverInstructionWithPolylines
    {
        public List<DriverInstructionGroup> Instructions { get; set; } = new List<DriverInstructionGroup>();
        public List<string> Polylines { get; set; } = new List<string>();

        /// <summary>
        /// Set on the client when the driver's own update fetched this, rather than the check-in.
        /// </summary>
        public bool DriverUpdatedInstructions { get; set; }
    }
}
