using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace selvino.Views.Sections
{
	[XamlCompilationAttribute(XamlCompilationOptions.Compile)]
	public partial class WaitingRoomSection : ContentView
	{
		/// <summary>
		/// Code-behind only loads the XAML; all data comes through bindings on
		/// SelectedWaitingRoomOrder.
		/// </summary>
		public WaitingRoomSection ()
		{
			InitializeComponent ();
		}
	}
}
