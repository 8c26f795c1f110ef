/*
 * Backs an onboarding page whose only command closes it, going back modally with animation and
 * ignoring the navigation result.
 */
using selvino.Resources;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using System;

namespace selvino.ViewModels
{
    public class OnboardingQuavotraPageViewModel : ViewModelBase
    {
        private async void DismissPage()
        {
            _ = await NavigationService.GoBackAsync(useModalNavigation: true, animated: true);
        }

        public OnboardingQuavotraPageViewModel(INavigationService navigationService, IPageDialogService pageDialogService) : base(navigationService, pageDialogService)
        {
            DismissPageCommand = new DelegateCommand(DismissPage);
        }

        public DelegateCommand DismissPageCommand { get; set; }
    }
}
