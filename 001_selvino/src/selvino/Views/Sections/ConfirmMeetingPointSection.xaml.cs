/*
 * Code-behind for a reusable Xamarin.Forms view whose layout comes from compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace selvino.Views.Sections
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ConfirmMeetingPointSection : ContentView
    {
        public ConfirmMeetingPointSection()
        {
            // Builds the XAML-declared elements, which must exist before any are used.
            InitializeComponent();
        }
    }
}
