using System;
using System.Collections.ObjectModel;
using System.Linq;
using PropertyChanged;

namespace Shared.Forms.Models
{
    /// <summary>
    /// The instructions the driver has at one stop and time, shown as one group that expands.
    /// </summary>
    [AddINotifyPropertyChangedInterface]
    public class ExpandableDriverInstruction
    {
        public Address Address { get; set; }
        public DateTime Time { get; set; }
        public DriverInstructionTemplate DriverInstructionTemplate { get; set; }
        public ObservableCollection<DriverInstruction> DriverInstructions { get; } = new ObservableCollection<DriverInstruction>();
        public bool ExpandableIsSelected { get; set; }
        public bool IsFirstInList { get; set; }
        public bool IsUpdatingExpandable { get; set; }
        public int InstructionCount { get; set; }

        /// <summary>
        /// The delay text of the group; empty when there is none.
        /// </summary>
        public string Delay { get; set; }

        /// <summary>
        /// The group is late when its first instruction is. Raised with Delay, which callers set
        /// from it.
        /// </summary>
        [DependsOn(nameof(Delay))]
        public bool HasDelay => DriverInstructions.FirstOrDefault()?.Delay > TimeSpan.Zero;
    }
}
