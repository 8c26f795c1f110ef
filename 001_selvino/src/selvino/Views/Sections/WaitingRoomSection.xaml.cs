/*
 * Code-behind for a XAML content view whose constructor only loads its build-time-compiled markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace selvino.Views.Sections
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WaitingRoomSection : ContentView
    {
        public WaitingRoomSection()
        {
            // Creates the controls declared in the XAML; without it the view shows nothing.
            InitializeComponent();
        }
    }
}
