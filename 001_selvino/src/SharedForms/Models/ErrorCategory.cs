/*
 * Lists three error categories; Notification comes first, so it is the default value.
 */
namespace SharedForms.Models
{
    public enum ErrorCategory
    {
        Notification,
        Alert,
        Info
    }
}
