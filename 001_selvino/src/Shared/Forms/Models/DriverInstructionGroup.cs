using System;
using System.Collections.Generic;

namespace Shared.Forms.Models
{
    /// <summary>
    /// The instructions at one stop and time; the server reports the delay per group.
    /// </summary>
    public class DriverInstructionGroup
    {
        public Address Address { get; set; }
        public DateTime Time { get; set; }
        public TimeSpan Delay { get; set; }
        public List<DriverInstruction> Instructions { get; set; }
    }
}
