// Declared for the using directive in PaymentCards-, PrivacySettings- and ProfilePageViewModel; nothing in it is used.
namespace SharedForms.Views
{
}
