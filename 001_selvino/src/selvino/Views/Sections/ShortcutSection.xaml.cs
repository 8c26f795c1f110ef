/*
 * A reusable Xamarin.Forms view whose content comes solely from its XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace selvino.Views.Sections
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ShortcutSection : ContentView
    {
        public ShortcutSection()
        {
            // Builds the controls declared in the XAML markup.
            InitializeComponent();
        }
    }
}
