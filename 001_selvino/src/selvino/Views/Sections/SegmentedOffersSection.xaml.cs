using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace selvino.Views.Sections
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SegmentedOffersSection : ContentView
    {
        public SegmentedOffersSection()
        {
            // Builds the XAML-declared children; without it the section renders empty.
            InitializeComponent();
        }
    }
}
