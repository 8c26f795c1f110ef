// Declared for the using directive in SelvinoUserUpdate; nothing in it is used.
namespace Shared.Forms.Helpers
{
}
