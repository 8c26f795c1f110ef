using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace selvino.Views.Sections
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WaitingRoomSection : ContentView
    {
        public WaitingRoomSection()
        {
            // Named child views stay null until this builds the compiled layout.
            InitializeComponent();
        }
    }
}
