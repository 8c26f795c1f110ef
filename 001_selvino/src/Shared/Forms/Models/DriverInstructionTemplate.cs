/*
 * Names the four display templates a driver instruction entry can use.
 */
namespace Shared.Forms.Models
{
    public enum DriverInstructionTemplate
    {
        Instruction, ExpandableInstruction, Address, InstructionHistory
    }
}
