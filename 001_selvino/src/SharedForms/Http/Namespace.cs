// Declared for the using directive in OauthHttpClient; nothing in it is used.
namespace SharedForms.Http
{
}
