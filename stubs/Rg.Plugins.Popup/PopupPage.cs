// Stand-in for Rg.Plugins.Popup's PopupPage: a content page shown above the current page.
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Pages
{
    public class PopupPage : ContentPage
    {
        // The back key closes the popup unless the popup keeps itself open by returning true.
        protected override bool OnBackButtonPressed()
        {
            return false;
        }
    }
}
