using System;
using Naxam.Mapbox;
using SharedForms.Helpers;

namespace Shared.Forms.Models
{
    /// <summary>
    /// Information we need from users for communicating with them and sending journey invitations.
    /// </summary>
    public class SelvinoUserUpdate
    {
        /// <summary>
        /// Gets or sets the user's email address.
        /// </summary>
        public string Email { get; set; }

        /// <summary>
        /// Gets or sets the user's preferred push notification.
        /// </summary>
        public PushProvider PushProvider { get; set; }

        /// <summary>
        /// Gets or sets the user's first name.
        /// </summary>
        public string GivenName { get; set; }

        /// <summary>
        /// Gets or sets the user's last name.
        /// </summary>
        public string Surname { get; set; }

        /// <summary>
        /// Gets or sets the user's home address.
        /// </summary>
        public OldAddress HomeAddress { get; set; }

        /// <summary>
        /// Gets or sets the user's work address.
        /// </summary>
        public OldAddress WorkAddress { get; set; }

        /// <summary>
        /// Gets or sets the user's birth date.
        /// </summary>
        public DateTime? Birthday { get; set; }

        /// <summary>
        /// Gets or sets the uri for the user's profilepicture.
        /// </summary>
        public Uri ProfilePictureUrl { get; set; }

        /// <summary>
        /// Gets or sets the campaign discount code
        /// </summary>
        public string CampaignCode { get; set; }
        
        /// <summary>
        /// Gets or sets the payment method
        /// </summary>
        public PaymentMethod PreferredPaymentMethod { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the user wants e-mail correspondance.
        /// </summary>
        public bool? WantsNewsletterByEmail { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the user wants e-mail correspondance for billing and booking confirmation.
        /// </summary>
        public bool? WantsBookingConfirmationByEmail { get; set; }

        /// <summary>
        /// The culture the user prefers, sent along with the profile.
        /// </summary>
        public string PreferredCulture { get; set; }

        /// <summary>
        /// Index of the last help overlay the user has seen.
        /// </summary>
        public int LastHelpOverlaySeenIndex { get; set; }
    }
}
