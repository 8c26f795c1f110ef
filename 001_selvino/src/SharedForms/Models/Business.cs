using System;

namespace SharedForms.Models
{
    /// <summary>
    /// The user's business account ("accounts/users/me/business").
    /// </summary>
    public class Business
    {
        public Guid Id { get; set; }
    }
}
