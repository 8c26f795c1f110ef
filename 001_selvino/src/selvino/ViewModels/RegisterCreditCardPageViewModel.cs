/*
 * Backs a page whose close command goes back modally with animation, disabling itself through
 * CanExecuteCommand until the navigation completes.
 */
using System;
using Prism.Navigation;
using Prism.Services;
using SharedForms.ViewModels;
using Prism.Commands;

namespace selvino.ViewModels
{
    public class RegisterCreditCardPageViewModel : ViewModelBase
    {
        async void ClosePage()
        {
            CanExecuteCommand = false;
            _ = await NavigationService.GoBackAsync(useModalNavigation: true, animated: true);
            CanExecuteCommand = true;
        }

        public RegisterCreditCardPageViewModel(INavigationService navigationService, IPageDialogService pageDialogService)
            : base(navigationService, pageDialogService)
        {
            ClosePageCommand = new DelegateCommand(ClosePage).ObservesCanExecute(() => CanExecuteCommand);
        }

        public DelegateCommand ClosePageCommand { get; set; }
    }
}
