/*
 * Picks the cell template for a driver instruction from the item's DriverInstructionTemplate
 * value, returning one of three template properties that must be set beforehand. An unmatched
 * value returns null.
 */
using Shared.Forms.Models;
using Xamarin.Forms;

namespace Shared.Forms.TemplateSelectors
{
    public class DriverInstructionTemplateSelector : DataTemplateSelector
    {
        public DataTemplate Instruction { get; set; }
        public DataTemplate Address { get; set; }
        public DataTemplate InstructionHistory { get; set; }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // An item that is not a DriverInstruction throws InvalidCastException, and a null item
            // throws NullReferenceException.
            switch (((DriverInstruction)item).DriverInstructionTemplate)
            {
                case DriverInstructionTemplate.Address:
                    return Address;
                case DriverInstructionTemplate.Instruction:
                    return Instruction;
                case DriverInstructionTemplate.InstructionHistory:
                    return InstructionHistory;
                default:
                    return null;
            }
        }
    }
}
