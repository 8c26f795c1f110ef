/*
 * Code-behind for a reusable view whose layout comes from its XAML, compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace selvino.Views.Sections
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ErrorPickFromMapSection : ContentView
    {
        public ErrorPickFromMapSection()
        {
            // Builds the controls declared in the XAML; they don't exist before this call.
            InitializeComponent();
        }
    }
}
