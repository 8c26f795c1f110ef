// Declared for the using directive in SegmentedOffersSection; nothing in it is used.
namespace SharedForms.ViewModels.Base
{
}
