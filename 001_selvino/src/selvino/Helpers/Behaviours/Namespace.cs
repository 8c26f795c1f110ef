// Declared for the using directive in FromToAddressSection; nothing in it is used.
namespace selvino.Helpers.Behaviours
{
}
