// Declared for the using directive in SingleReceiptPageViewModel; nothing in it is used.
namespace SharedForms.Helper
{
}
