/*
 * Picks the list cell template for a segmented offer item from its OfferDataTemplate value,
 * returning one of four template properties. An unset property or an unmatched value yields null.
 */
using Shared.Forms.Models;
using Xamarin.Forms;

namespace Shared.Forms.TemplateSelectors
{
    public class OfferTemplateSelector : DataTemplateSelector
    {
        public DataTemplate ActiveOfferTemplate { get; set; }
        public DataTemplate DisabledOfferTemplate { get; set; }
        public DataTemplate HeaderOfferTemplate { get; set; }
        public DataTemplate NorviRiaOfferTemplate { get; set; }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // The direct cast means every item in the bound list must be a SegmentedOfferListItem;
            // any other type throws InvalidCastException, and a null item throws
            // NullReferenceException.
            switch (((SegmentedOfferListItem)item).OfferDataTemplate)
            {
                case OfferDataTemplate.Active:
                    return ActiveOfferTemplate;
                case OfferDataTemplate.Disabled:
                    return DisabledOfferTemplate;
                case OfferDataTemplate.Header:
                    return HeaderOfferTemplate;
                case OfferDataTemplate.NorviRia:
                    return NorviRiaOfferTemplate;
                default:
                    return null;
            }
        }

    }
}
