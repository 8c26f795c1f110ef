/*
 * Backs the privacy settings page: tracking switches for the Google and Facebook SDKs, the
 * newsletter opt-in, account deletion or its cancellation, and navigation to the terms, privacy
 * and onboarding pages. The two tracking switches are stored as strings under fixed storage keys.
 * OnNavigatedTo reads them back into the backing fields on a background task and raises change
 * notifications so the switches show the stored state. The newsletter switch writes straight into
 * the shared user profile and saves it. Deletion state comes from the profile's TimeOfDeletion,
 * and DeleteUser fetches the profile again before raising the properties that depend on it.
 */
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using Shared.Forms;
using SharedForms.Resources;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace selvino.ViewModels
{
    public class PrivacySettingsPageViewModel : ViewModelBase
	{
		public PrivacySettingsPageViewModel(INavigationService navigationService, IPageDialogService pageDialogService) :base (navigationService, pageDialogService)
		{
			DeleteUserCommand = new DelegateCommand (DeleteUser)
				.ObservesCanExecute (() => CanExecuteCommand);

            NavigationCommand = new DelegateCommand<string>(Navigation)
                .ObservesCanExecute(() => CanExecuteCommand);
        }

        /// <summary>
        /// Produces the localized prefix followed by the date in "dd.MMM" form, for example
        /// "14.Mar" for 14 March in an English culture. It is empty when no deletion is scheduled.
        /// </summary>
        public string AccountDeleteDateLabel
        {
            get
            {
                if (AccountDeletedDate.HasValue)
                {
                    return LocalizationHelper.GetLocalizedString("Label_AccountDeletedBy") + " " + AccountDeletedDate.Value.ToString("dd.MMM");
                }
                else
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// These three flags compare the app-name string with one fixed value, so they are true
        /// only for that single app name.
        /// </summary>
        public bool IsAppSelvino => SharedApp.AppName == "no.melmetia.selvino";

        /// <summary>
        /// Read from the shared profile on every access, so the page updates only when
        /// RaisePropertyChanged is called after the profile changes. AccountMarkedForDeletion and
        /// AccountDeleteDateLabel both derive from this value.
        /// </summary>
        public DateTime? AccountDeletedDate => SharedApp.User.Profile.TimeOfDeletion;

        public bool AccountMarkedForDeletion => AccountDeletedDate.HasValue;

        public bool IsFacebookVisible => SharedApp.AppName == "no.melmetia.selvino";

        public bool IsGoogleVisible => SharedApp.AppName == "no.melmetia.selvino";

        public DelegateCommand DeleteUserCommand { get; }
        public DelegateCommand<string> NavigationCommand { get; }

        private bool googleLimitTrackingSwitchToggled = false;
		public bool GoogleLimitTrackingSwitchToggled
		{
			get
			{
				return googleLimitTrackingSwitchToggled;
			}
			// The backing field is not updated here; the switch is applied to the Google SDK and
			// persisted, and the field is only refreshed from storage on navigation.
			set
			{
				SharedApp.NativePlatformService.LimitGoogleSDK(value);

				// The old entry is removed before the new string ("True" or "False") is written.
				// This runs on a thread-pool task, so the setter returns before storage is
				// updated.
				Task.Run (async () => {
					SharedApp.StorageService.RemoveValue("SelvinoGooglePreference");
					await SharedApp.StorageService.SaveValueAsStringAsync("SelvinoGooglePreference", value.ToString());
				});
			}
		}

		private bool facebookLimitTrackingSwitchToggled = false;
		public bool FacebookLimitTrackingSwitchToggled
		{
			get
			{
				return facebookLimitTrackingSwitchToggled;
			}
			// Follows the same pattern as the Google switch: the SDK limit is applied immediately,
			// storage is updated in the background, and the backing field is left for
			// OnNavigatedTo to refresh.
			set
			{
				SharedApp.NativePlatformService.LimitFacebookSDK (value);

				Task.Run (async () => {
					SharedApp.StorageService.RemoveValue("SelvinoFacebookPreference");
					await SharedApp.StorageService.SaveValueAsStringAsync("SelvinoFacebookPreference", value.ToString());
				});
			}
		}

		public bool IsOnboardingVisible
		{
			get
			{
				return SharedApp.AppConfiguration.ShowOnboardingPages ? true : false;
			}
		}

		public bool WantsNewsletterByEmailToggled
		{
			get{
				// A null preference shows as off.
				return SharedApp.User.Profile.WantsNewsletterByEmail.GetValueOrDefault ();
			}
			set{
				// Each toggle saves the whole shared profile; SaveProfile is async void, so its
				// result is not checked here.
				SharedApp.User.Profile.WantsNewsletterByEmail = value;
				SaveProfile ();
			}
		}

		public override void OnNavigatedTo(INavigationParameters parameters)
		{
			base.OnNavigatedTo (parameters);

			// Stored values are read off the UI thread. The fields are assigned directly rather
			// than through the setters, so loading neither calls the SDK limit methods nor
			// rewrites storage.
			Task.Run (async () => {
				googleLimitTrackingSwitchToggled = await SharedApp.StorageService.GetStoredValueAsBoolAsync("SelvinoGooglePreference");
				facebookLimitTrackingSwitchToggled = await SharedApp.StorageService.GetStoredValueAsBoolAsync("SelvinoFacebookPreference");

				RaisePropertyChanged("GoogleLimitTrackingSwitchToggled");
				RaisePropertyChanged("FacebookLimitTrackingSwitchToggled");
			});

			return;
		}

		private async void SaveProfile()
		{
			await SharedApp.AccountsService.SaveMyProfile (SharedApp.User.Profile);
		}

		/// <summary>
		/// Works as a toggle. If a deletion date exists, it cancels the deletion; otherwise it asks
		/// for confirmation and marks the account for deletion. In both success paths the profile
		/// is fetched again before AccountMarkedForDeletion and AccountDeleteDateLabel are raised,
		/// because both read the live profile.
		/// </summary>
		private async void DeleteUser()
		{
			CanExecuteCommand = false;

            if(AccountMarkedForDeletion)
            {
                var isDeletionCancelled = await SharedApp.AccountsService.CancelDeleteMyAccount();
                if (isDeletionCancelled)
                {
                    await SharedApp.AccountsService.GetSelvinoUserProfile();
                    RaisePropertyChanged("AccountMarkedForDeletion");
                    RaisePropertyChanged("AccountDeleteDateLabel");
                }
            }
            else
            {
                // With separate accept and cancel labels, DisplayAlertAsync returns true only when
                // the OK button is chosen.
                var isDeleteAccountConfirmed = await PageDialogService.DisplayAlertAsync(LocalizationHelper.GetLocalizedString("Header_DeleteAccount"), LocalizationHelper.GetLocalizedString("Message_DeleteUserAccount"), LocalizationHelper.GetLocalizedString("OK"), LocalizationHelper.GetLocalizedString("Cancel"));
                if (isDeleteAccountConfirmed)
                {
                    var accountMarkedForDeletion = await SharedApp.AccountsService.MarkDeleteMyAccount();
                    // A non-null result from MarkDeleteMyAccount counts as success.
                    if (accountMarkedForDeletion != null)
                    {
                        await SharedApp.AccountsService.GetSelvinoUserProfile();
                        RaisePropertyChanged("AccountMarkedForDeletion");
                        RaisePropertyChanged("AccountDeleteDateLabel");
                    }
                }
            }

			CanExecuteCommand = true;
		}

        /// <summary>
        /// Dispatches on the command-parameter string; a string that matches no branch does
        /// nothing. Terms and Privacy open modally inside a new PrismNavigationPage, and ClosePage
        /// goes back modally with animation.
        /// </summary>
        private async void Navigation(string commandParameter)
        {
            if(commandParameter == "Terms")
            {
                await NavigationService.NavigateAsync("PrismNavigationPage/TermsAndConditionsPage", null, true, true);
                return;
            }

            if (commandParameter == "Onboarding")
            {
                // The onboarding page is chosen by app name; every name not listed falls through
                // to the default page.
                switch (SharedApp.AppName)
                {
                    case "no.melmetia.brakarfleks":
                        await NavigationService.NavigateAsync("OnboardingMirirenPage");
                        break;

                    case "no.melmetia.tromsplass":
                        await NavigationService.NavigateAsync("OnboardingPelvenixPage");
                        break;

                    case "no.melmetia.quavotra":
                        await NavigationService.NavigateAsync("OnboardingQuavotraPage");
                        break;

                    default:
                        await NavigationService.NavigateAsync("OnboardingWELVIZAPage");
                        break;
                }

                return;
            }

            if (commandParameter == "ClosePage")
            {
                await NavigationService.GoBackAsync(null, true, true);
                return;
            }

            if (commandParameter == "Privacy")
            {
                await NavigationService.NavigateAsync("PrismNavigationPage/PrivacyPage", null, true, true);
                return;
            }
        }
    }
}
