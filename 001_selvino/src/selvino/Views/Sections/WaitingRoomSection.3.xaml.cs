#nullable enable
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace selvino.Views.Sections
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WaitingRoomSection : ContentView
    {
        public WaitingRoomSection()
        {
            // Builds the compiled XAML layout; named child elements stay null until this runs.
            InitializeComponent();
        }
    }
}
