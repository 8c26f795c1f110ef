/*
 * Code-behind for a StackLayout whose children come from compiled XAML, built by
 * InitializeComponent when constructed.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace selvino.Views.Sections
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OrderParametersSection : StackLayout
    {
        public OrderParametersSection()
        {
            InitializeComponent();
        }
    }
}
