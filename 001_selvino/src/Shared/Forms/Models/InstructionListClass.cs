using System.Collections.Generic;

namespace Shared.Forms.Models
{
    /// <summary>
    /// The driver's instruction history.
    /// </summary>
    public class InstructionListClass
    {
        public List<DriverInstructionGroup> Instructions { get; set; }
    }
}
