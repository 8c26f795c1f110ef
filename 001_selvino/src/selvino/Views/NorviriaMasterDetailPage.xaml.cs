using Shared.Forms;
using SharedForms.Events;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace selvino.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NorviriaMasterDetailPage : MasterDetailPage
    {
        public NorviriaMasterDetailPage()
        {
            InitializeComponent();
            // The dashboard's menu button publishes this event to open or close the menu.
            SharedApp.EventAggregator.GetEvent<ToggleMenuIsPresentedEvent>().Subscribe(isPresented => IsPresented = isPresented);
        }
    }
}
