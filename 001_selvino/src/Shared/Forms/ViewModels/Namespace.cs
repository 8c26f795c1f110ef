// Declared for the using directive in DibsPaymentWindowPageViewModel; nothing in it is used.
namespace Shared.Forms.ViewModels
{
}
