// Declared for the using directive in SegmentedOffersSection.6; nothing in it is used.
namespace SharedForms.Views.Custom
{
}
