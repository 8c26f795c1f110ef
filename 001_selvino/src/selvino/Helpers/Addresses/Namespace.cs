// Declared for the using directive in OldAddress and SelvinoUserUpdate; nothing in it is used.
namespace selvino.Helpers.Addresses
{
}
