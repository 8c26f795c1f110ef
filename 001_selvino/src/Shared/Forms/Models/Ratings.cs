namespace Shared.Forms.Models
{
    /// <summary>
    /// When a journey is over this model is used to sent back the users's feedback.
    /// </summary>
    public class Ratings
    {
        /// <summary>
        /// Gets or sets the value given from the passenger indicating the happiness of the journey.
        /// </summary>
        public float Value { get; set; }

        /// <summary>
        /// Gets or sets the comment given from the passenger explaning the reason behind the individual rating value.
        /// </summary>
        public string Comment { get; set; }
    }
}
