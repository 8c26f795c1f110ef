namespace Shared.Forms.Models
{
    /// <summary>
    /// A driver's order as the dispatcher sends it; nothing reads its fields yet.
    /// </summary>
    public class TripDetails
    {
    }
}
