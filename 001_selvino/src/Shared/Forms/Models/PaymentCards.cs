using System;
using System.Globalization;
using PropertyChanged;
using Xamarin.Forms;

namespace Shared.Forms.Models
{
    /// <summary>
    /// A saved payment card ("account/payment"). Notifies changes, so the card rows follow
    /// IsDefault.
    /// </summary>
    [AddINotifyPropertyChangedInterface]
    public class PaymentCards
    {
        public int Id { get; set; }
        public string DisplayName { get; set; }
        public bool IsDefault { get; set; }
        public DateTime ExpiryDate { get; set; }
        public string IconUrl { get; set; }

        public string CardLabel => DisplayName;
        public string CardShortDateLabel => ExpiryDate.ToString("MM/yy", CultureInfo.InvariantCulture);
        public ImageSource IconSource => IconUrl;
    }
}
