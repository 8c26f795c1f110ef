/*
 * Popup page bound to a driver dashboard view model, which closes itself when Handle_Clicked
 * fires.
 */
using Prism.Navigation;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using SharedForms.Controls;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace selvino.Views.Driver.Popups {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SoundOptions : PopupPage {
        public SoundOptions(ViewModels.DriverDashboardPageViewModel driverDashboardPageViewModel) {
            InitializeComponent();
            // Bindings resolve against the caller's view model instance rather than a copy.
            BindingContext = driverDashboardPageViewModel;
        }

        void Handle_Clicked(object o, EventArgs e) {
            // Pops the topmost popup with animation; the task is not awaited.
            PopupNavigation.Instance.PopAsync(true);
        }
    }
}
