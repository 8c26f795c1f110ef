// Declared for the using directive in AddressSearch-, Admin- and AppStatusPageViewModel; nothing in it is used.
namespace Interfaces
{
}
