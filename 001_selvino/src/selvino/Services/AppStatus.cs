/*
 * Gives app lifecycle states fixed codes, from None as 0 to OutOfService as 5.
 */
namespace selvino.Services
{
    public enum AppStatus
    {
        None = 0,
        PreLaunch = 1,
        Active = 2,
        EndOfLife = 3,
        Dead = 4,
        OutOfService = 5
    }
}
