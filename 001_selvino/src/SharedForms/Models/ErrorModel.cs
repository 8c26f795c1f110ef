using System.Collections.Generic;

namespace SharedForms.Models
{
    /// <summary>
    /// A message for the user: an Alert category shows a dialog, anything else a toast.
    /// </summary>
    public class ErrorModel
    {
        public string DisplayError { get; set; }
        public string DeveloperMessage { get; set; }
        public bool IsDeveloper { get; set; }
        public bool AutoHideMessage { get; set; }
        public List<ErrorCategory> Categories { get; set; }
    }
}
