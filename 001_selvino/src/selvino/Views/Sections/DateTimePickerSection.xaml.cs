/*
 * Code-behind for a ContentView whose layout comes from its compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace selvino.Views.Sections
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DateTimePickerSection : ContentView
    {
        public DateTimePickerSection()
        {
            // Without this call, the children declared in XAML are never created.
            InitializeComponent();
        }
    }
}
