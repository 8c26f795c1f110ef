/*
 * Gives each address role a fixed code, from 0 for None through 4 for Work.
 */
namespace SharedForms.Models.Enums
{
    public enum AddressMode
    {
        None = 0,
        Origin = 1,
        Destination = 2,
        Home = 3,
        Work = 4,
    }
}
