/*
 * Gives each weekday its own bit so that days combine by bitwise OR, for example Monday | Friday =
 * 34. All holds all seven bits.
 */
namespace Shared.Forms.Models
{
    public enum WeekDay
    {
        None = 0,
        Sunday = 0b000_0001,
        Monday = 0b000_0010,
        Tuesday = 0b000_0100,
        Wednesday = 0b000_1000,
        Thursday = 0b001_0000,
        Friday = 0b010_0000,
        Saturday = 0b100_0000,
        All = 0b111_1111
    }
}
