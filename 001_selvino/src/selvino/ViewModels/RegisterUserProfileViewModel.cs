/*
 * Lets the user fill in given name, surname, email and a newsletter choice and saves them as a
 * SelvinoUserProfile through the accounts service. A profile passed in as "UserProfile" prefills
 * the fields. After a successful save the user either goes to an onboarding page picked by app
 * name, when the configuration asks for onboarding, or the modal flow closes; either way
 * UpdateUserEvent is published. The confirm command is disabled while a save is in progress.
 */
using System;
using System.Collections.Generic;
using Prism.Navigation;
using Prism.Services;
using SharedForms.ViewModels;
using Prism.Commands;
using Prism.Navigation.Xaml;

using SharedForms.Resources;


using Shared.Forms.Models;
using Shared.Forms;
using selvino.Views;

namespace selvino.ViewModels
{
    public class RegisterUserProfileViewModel : ViewModelBase
    {
        string givenName;
        string surname;
        string email;
        string errorMessage;
        bool wantsNewsletter;

        public DelegateCommand ConfirmUserCommand { get; }

        /// <summary>
        /// True only for the app named "no.melmetia.selvino"; the view can use it to show parts meant
        /// for that app alone.
        /// </summary>
        public bool IsAppSelvino
        {
            get
            {
                return SharedApp.AppName == "no.melmetia.selvino";
            }
        }

        public string GivenName { get => givenName; set => SetProperty(ref givenName, value); }
        public string Surname { get => surname; set => SetProperty(ref surname, value); }
        public string Email { get => email; set => SetProperty(ref email, value); }
        public string ErrorMessage { get => errorMessage; set => SetProperty(ref errorMessage, value); }
        public bool WantsNewsletter { get => wantsNewsletter; set => SetProperty(ref wantsNewsletter, value); }

        public RegisterUserProfileViewModel(INavigationService navigationService, IPageDialogService pageDialogService)
            : base(navigationService, pageDialogService)
        {
            ConfirmUserCommand = new DelegateCommand(ConfirmUser).ObservesCanExecute(() => CanExecuteCommand);
            // The page title comes from the localized "Profile" string.
            Title = LocalizationHelper.GetLocalizedString("Profile");
        }

        async void ConfirmUser()
        {
            CanExecuteCommand = false;
            IsLoading = true;
            // The profile is built from the bound fields as they stand, with no checks here on
            // empty names or email format.
            var profile = new SelvinoUserProfile
            {
                Email = Email,
                Surname = Surname,
                GivenName = GivenName,
                WantsNewsletterByEmail = WantsNewsletter
            };
            // When saving fails, the page stays with the entered values and only the flags are
            // reset.
            if (await SharedApp.AccountsService.SaveMyProfile(profile))
            {
                if(SharedApp.AppConfiguration.ShowOnboardingPages)
                {
                    // Each app name has its own onboarding page; any name not listed gets the
                    // WELVIZA one.
                    switch (SharedApp.AppName)
                    {
                        case "no.melmetia.brakarfleks":
                            await NavigationService.NavigateAsync(nameof(OnboardingMirirenPage));
                            break;
                        case "no.melmetia.tromsplass":
                            await NavigationService.NavigateAsync(nameof(OnboardingPelvenixPage));
                            break;
                        default:
                            await NavigationService.NavigateAsync(nameof(OnboardingWELVIZAPage));
                            break;
                    }
                } 
                else
                {
                    // Without onboarding the whole modal stack that led here is dismissed.
                    _ = await NavigationService.GoBackAsync(useModalNavigation: true, animated: true);
                }

                // Published after either navigation so listeners reload the saved profile.
                SharedApp.EventAggregator.GetEvent<SharedForms.Events.UpdateUserEvent>().Publish();
            }
            IsLoading = false;
            CanExecuteCommand = true;
        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);

            // A missing or differently typed parameter leaves profile null, and the fields keep
            // their current values.
            parameters.TryGetValue("UserProfile", out SelvinoUserProfile profile);

            if (profile != null)
            {
                GivenName = profile.GivenName;
                Surname = profile.Surname;
                Email = profile.Email;
                // An unset newsletter choice becomes false.
                WantsNewsletter = profile.WantsNewsletterByEmail.GetValueOrDefault();
            }
        }
    }
}
