/*
 * Backs the start page: one string-parameter command chooses between continuing to phone number
 * entry and opening the terms or privacy pages modally. CanExecuteCommand from the base class is
 * switched off while a navigation is awaited, so taps during that time are ignored.
 */
using System;
using Prism.Navigation;
using Prism.Commands;
using Prism.Services;
using selvino.Resources;
using SharedForms.Resources;
using selvino.Views;

namespace selvino.ViewModels
{
    public class MainPageViewModel : ViewModelBase
    {
        public DelegateCommand<string> NavigationCommand { get; }

        public MainPageViewModel(INavigationService navigationService, IPageDialogService pageDialogService)
            : base(navigationService, pageDialogService)
        {
            NavigationCommand = new DelegateCommand<string>(Navigation).ObservesCanExecute(() => CanExecuteCommand);
        }

        private async void Navigation(string commandParameter)
        {
            CanExecuteCommand = false;

            // The parameter comes from the view; any value other than the three names navigates
            // nowhere and only toggles the flag back.
            switch (commandParameter)
            {
                case "Agree":
                    await NavigationService.NavigateAsync($"{nameof(PhoneNumberPage)}");
                    break;
                    
                case "Terms":
                    // Terms and privacy are opened modally inside a PrismNavigationPage so they
                    // sit in their own navigation page on top of the current stack.
                    await NavigationService.NavigateAsync($"{nameof(PrismNavigationPage)}/{nameof(TermsAndConditionsPage)}", useModalNavigation: true);
                    break;

                case "Privacy":
                    await NavigationService.NavigateAsync($"{nameof(PrismNavigationPage)}/{nameof(PrivacyPage)}", useModalNavigation: true);
                    break;
                default:
                    break;
            }

            CanExecuteCommand = true;
        }
        
    }
}
