using System;
using selvino.ViewModels;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace selvino.Views.Driver.Popups
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OptionsPage : PopupPage
    {
        /// <summary>
        /// The popup binds directly to the dashboard's view model, so the buttons' commands run
        /// against that shared instance instead of a popup-specific model.
        /// </summary>
        public OptionsPage(DriverDashboardPageViewModel driverDashboardPageViewModel)
        {
            InitializeComponent();

            BindingContext = driverDashboardPageViewModel;
        }

        /// <summary>
        /// Handle_Clicked is not wired by the shown XAML; it pops the top popup animated without
        /// awaiting, so failures go unobserved.
        /// </summary>
        private void Handle_Clicked(object o, EventArgs e)
        {
            PopupNavigation.Instance.PopAsync(true);
        }
    }
}
