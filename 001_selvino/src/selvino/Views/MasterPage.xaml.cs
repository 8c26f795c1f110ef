using Shared.Forms;
using SharedForms.Events;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace selvino.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MasterPage : MasterDetailPage
    {
        public MasterPage()
        {
            InitializeComponent();
            // The detail pages' menu buttons publish this event to open or close the menu.
            SharedApp.EventAggregator.GetEvent<ToggleMenuIsPresentedEvent>().Subscribe(isPresented => IsPresented = isPresented);
        }
    }
}
