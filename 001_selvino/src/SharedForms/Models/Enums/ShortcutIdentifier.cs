/*
 * Names four shortcut actions: address search, ordering home, ordering to work and order history.
 */
namespace SharedForms.Models.Enums
{
    public enum ShortcutIdentifier
    {
        SearchForAddress, OrderToHome, OrderToWork, OrderHistory
    }
}
