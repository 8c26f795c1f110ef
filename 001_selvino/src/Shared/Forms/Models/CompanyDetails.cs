namespace Shared.Forms.Models
{
    /// <summary>
    /// The company behind an offer, and what it lets the rider do in the app.
    /// </summary>
    public class CompanyDetails
    {
        public string Name { get; set; }
        public string LogoUrl { get; set; }
        public double Rating { get; set; }
        public bool CanOrderInApp { get; set; }
        public bool CanAddCampaignCode { get; set; }
        public bool CanAddMessageToCar { get; set; }
    }
}
