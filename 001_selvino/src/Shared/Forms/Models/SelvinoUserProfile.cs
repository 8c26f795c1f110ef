using System;

namespace Shared.Forms.Models
{
    /// <summary>
    /// Information we need from users for communicating with them and sending journey invitations.
    /// </summary>
    public class SelvinoUserProfile : SelvinoUserUpdate
    {
        // Server sets these
        public string LoginPhoneNumber { get; set; }

        /// <summary>
        /// Gets a value indicating whether the user has verified his email address.
        /// </summary>
        public bool EmailVerified { get; set; }

        /// <summary>
        /// Gets a value which indicates the unique identifier of the user.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Invitation code set for the user.
        /// </summary>
        public string InvitationCode { get; set; }

        /// <summary>
        /// Gets a value indicating whether the user has verified the number.
        /// </summary>
        public bool PhoneNumberVerified { get; set; }

        /// <summary>
        /// boolean indicating whether the user has the need enter a pin, for the booking code used in login
        /// </summary>
        public bool HasPin { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the user is developer. Sent by server.
        /// </summary>
        public bool IsDeveloper { get; set; }

        /// <summary>
        /// Push notification identity with the most recent time stamp that was most recently registrered.
        /// </summary>
        public string PushIdentityName { get; set; }

        /// <summary>
        /// Time the profile was created on the server
        /// </summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Time until the profile is deleted on the server
        /// </summary>
        public DateTime? TimeOfDeletion { get; set; }

        /// <summary>
        /// If one name part is missing, no stray space is left. If both are null, the result is an
        /// empty string.
        /// </summary>
        public string FullWesternName()
        {
            return ((GivenName ?? string.Empty) + " " + (Surname ?? string.Empty)).Trim();
        }
    }
}
