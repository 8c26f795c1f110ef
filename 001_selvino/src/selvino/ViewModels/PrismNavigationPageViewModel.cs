/*
 * Empty bindable view model for the navigation page wrapper.
 */
using Prism.Mvvm;

namespace selvino.ViewModels
{
    public class PrismNavigationPageViewModel : BindableBase
    {
        public PrismNavigationPageViewModel()
        {
        }
    }
}
