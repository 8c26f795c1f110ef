/*
 * Bindable view model with no state, commands or behavior of its own.
 */
using Prism.Mvvm;

namespace selvino.ViewModels
{
    public class DriverRegisterProfilePageViewModel : BindableBase
    {
        public DriverRegisterProfilePageViewModel()
        {
        }
    }
}
