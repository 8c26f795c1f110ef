/*
 * Code-behind for a content view whose constructor only loads its compiled XAML markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace selvino.Views.Sections
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SplashSection : ContentView
    {
        public SplashSection()
        {
            // Named XAML elements are unset until this call builds them.
            InitializeComponent();
        }
    }
}
