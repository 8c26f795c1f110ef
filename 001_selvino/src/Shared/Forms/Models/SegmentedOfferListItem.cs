using SharedForms.ViewModels;

namespace Shared.Forms.Models
{
    /// <summary>
    /// A row of the offer list: an offer, or (with OfferDataTemplate Header) a heading.
    /// </summary>
    public class SegmentedOfferListItem : OfferViewModel
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public bool IsTitleVisible => !string.IsNullOrEmpty(Title);
        public bool IsDescriptionVisible => !string.IsNullOrEmpty(Description);
        public bool IsElectricVehicle { get; set; }
    }
}
