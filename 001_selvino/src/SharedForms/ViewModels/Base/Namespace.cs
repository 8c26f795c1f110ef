// Declared for the using directive in SegmentedOffersSection.7; nothing in it is used.
namespace SharedForms.ViewModels.Base
{
}
