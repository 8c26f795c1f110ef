/*
 * Backs the profile page: it shows the user's profile, avatar and home and work address labels,
 * saves edits, uploads a new avatar photo and starts address selection. Addresses round-trip
 * through AddressSearchPage: HomeTapped or WorkTapped sends a "Home" or "Work" key, and
 * OnNavigatedTo looks for an AddressViewModel under the same key, stores its address on the shared
 * profile and saves it. After each successful save or upload, UpdateUserInfo fetches the profile,
 * rebinds UserProfile and raises the computed labels and avatar. CanExecuteCommand blocks every
 * command while one is running.
 */
using Plugin.Media;
using Plugin.Media.Abstractions;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Prism.Commands;
using Prism.Common;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services;
using Shared.Forms;
using Shared.Forms.Models;
using SharedForms;
using SharedForms.Helpers;
using SharedForms.Models.Enums;
using SharedForms.Resources;
using SharedForms.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace selvino.ViewModels
{
	public class ProfilePageViewModel : ViewModelBase
	{
		public ProfilePageViewModel(INavigationService navigationService, IPageDialogService pageDialogService)
			: base(navigationService, pageDialogService)
		{
            // Starts from the shared profile so bindings have data before OnNavigatedTo refreshes
            // it.
            UserProfile = SharedApp.User.Profile;
			ClosePageCommand = new DelegateCommand(ClosePage)
				.ObservesCanExecute(() => CanExecuteCommand);

			TakePhotoCommand = new DelegateCommand(TakePhoto)
				.ObservesCanExecute(() => CanExecuteCommand);

			SaveUserCommand = new DelegateCommand(SaveUser)
				 .ObservesCanExecute(() => CanExecuteCommand);

			HomeTappedCommand = new DelegateCommand(HomeTapped)
				.ObservesCanExecute(() => CanExecuteCommand);

			WorkTappedCommand = new DelegateCommand(WorkTapped)
				.ObservesCanExecute(() => CanExecuteCommand);
		}

		/// <summary>
		/// Records which address slot the address search was opened for.
		/// </summary>
		public AddressMode ActiveAddressSelectionMode { get; private set; }

		/// <summary>
		/// Falls back to a bundled placeholder image when there is no profile or no picture URL.
		/// </summary>
		public ImageSource AvatarImage
		{
            get
            {
                if(UserProfile?.ProfilePictureUrl == null)
                {
                    return ImageSource.FromFile("CameraPlaceholder.png");
                }
                else
                {
                    return ImageSource.FromUri(UserProfile.ProfilePictureUrl);
				}

            }
		}

		public DelegateCommand ClosePageCommand { get; }

		public string HomeAddressLabel 
		{
			get
			{
				// A missing profile or a missing address both fall back to the localized add
				// prompt.
				return SharedApp.User.Profile?.HomeAddress?.FriendlyName ?? LocalizationHelper.GetLocalizedString("Label_AddHome");
			}
		}   
		
		public DelegateCommand HomeTappedCommand { get; }
		
        public DelegateCommand SaveUserCommand { get; }

		public DelegateCommand TakePhotoCommand { get; }

		private SelvinoUserProfile _userProfile;
		public SelvinoUserProfile UserProfile
		{
			get { return _userProfile; }
			set { SetProperty(ref _userProfile, value); }
		}

		public string WorkAddressLabel {
			get{
				return SharedApp.User.Profile?.WorkAddress?.FriendlyName ?? LocalizationHelper.GetLocalizedString("Label_AddWork");
			}
		}

        public DelegateCommand WorkTappedCommand { get; }

        /// <summary>
        /// The profile refresh starts first and runs while this method waits one second and then
        /// handles any returned address. The refresh is awaited only at the end, just before
        /// IsLoading is cleared.
        /// </summary>
        public override async void OnNavigatedTo(INavigationParameters parameters)
		{
			base.OnNavigatedTo(parameters);

			IsLoading = true;

			var updateUserTask = UpdateUserInfo();

			await Task.Delay(1000);

			// Only one key is handled: if "Home" is present, "Work" is not checked. The address
			// label is raised and the success dialog shown only when the save succeeds.
			if(parameters.TryGetValue<AddressViewModel>("Home", out AddressViewModel addressModel))
			{
				SharedApp.User.Profile.HomeAddress = addressModel.Address;
				var isSaveSuccessful = await SharedApp.AccountsService.SaveMyProfile(SharedApp.User.Profile);
				if(isSaveSuccessful)
				{
					RaisePropertyChanged("HomeAddressLabel");
					await ShowProfileUpdatedDialog();
				}
			}
			else if (parameters.TryGetValue<AddressViewModel>("Work", out addressModel))
			{
				SharedApp.User.Profile.WorkAddress = addressModel.Address;
				var isSaveSuccessful = await SharedApp.AccountsService.SaveMyProfile(SharedApp.User.Profile);
				if (isSaveSuccessful)
				{
					RaisePropertyChanged("WorkAddressLabel");
					await ShowProfileUpdatedDialog();
				}
			}

			await updateUserTask;

			IsLoading = false;


		}

		private async void ClosePage()
		{
			CanExecuteCommand = false;

			await NavigationService.GoBackAsync(null, true, true);

			CanExecuteCommand = true;
		}

		private async void HomeTapped()
		{
			CanExecuteCommand = false;
			var navParam = new NavigationParameters();
			ActiveAddressSelectionMode = AddressMode.Home;
			// The "Home" key, with this page's name as its value, is sent to the search page.
			// OnNavigatedTo expects an AddressViewModel back under the same key.
			navParam.Add("Home", "ProfilePage");
			navParam.Add("PickFromMap", false);

			await NavigationService.NavigateAsync("AddressSearchPage", navParam);

			CanExecuteCommand = true;
		}

		private async void SaveUser()
		{
			CanExecuteCommand = false;

			// Saves the bound UserProfile object, which carries any edits made through page
			// bindings, and refreshes the page only on success.
			var isSaveSuccessful = await SharedApp.AccountsService.SaveMyProfile(UserProfile);
			if (isSaveSuccessful)
			{
				await UpdateUserInfo();
				await ShowProfileUpdatedDialog();
			}

			CanExecuteCommand = true;
		}

		private async Task ShowProfileUpdatedDialog()
		{
			await PageDialogService.DisplayAlertAsync(LocalizationHelper.GetLocalizedString("Success"), LocalizationHelper.GetLocalizedString("UserProfileUpdated"), LocalizationHelper.GetLocalizedString("Ok"));
		}

		/// <summary>
		/// The user chooses camera or library from an action sheet. The result is compared with the
		/// same localized strings, so Cancel or any other result goes straight to restoring the
		/// flag. Camera photos use the front camera, allow cropping and use the small size. Library
		/// photos use a custom size of 50, which the media plugin treats as a percentage of the
		/// original.
		/// </summary>
		private async void TakePhoto()
		{
			CanExecuteCommand = false;

			MediaFile imageFile = null;

			var selection = await PageDialogService.DisplayActionSheetAsync(LocalizationHelper.GetLocalizedString("ChoosePhoto"), LocalizationHelper.GetLocalizedString("Cancel"), LocalizationHelper.GetLocalizedString("Camera"), LocalizationHelper.GetLocalizedString("Library"));

			if (selection == LocalizationHelper.GetLocalizedString("Camera"))
			{
				if (CrossMedia.Current.IsCameraAvailable && CrossMedia.Current.IsTakePhotoSupported)
				{
					imageFile = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
					{
						DefaultCamera = CameraDevice.Front,
						AllowCropping = true,
						PhotoSize = PhotoSize.Small
					});
				}
			}
			else if (selection == LocalizationHelper.GetLocalizedString("Library"))
			{
				if (CrossMedia.Current.IsPickPhotoSupported)
				{

					// Photo access is requested only when not already granted. If the request
					// result has no Photos entry, the earlier status is kept; if the status is
					// still not granted, the method restores the flag and returns early.
					var libraryPermission = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Photos);
					if (libraryPermission != PermissionStatus.Granted)
					{
						var requestPermissions = await CrossPermissions.Current.RequestPermissionsAsync(Permission.Photos);

						if (requestPermissions.ContainsKey(Permission.Photos))
						{
							libraryPermission = requestPermissions[Permission.Photos];
						}

						if (libraryPermission != PermissionStatus.Granted)
						{
							// Not granted library permission
							CanExecuteCommand = true;
							return;
						}
					}

					imageFile = await CrossMedia.Current.PickPhotoAsync(new PickMediaOptions
					{
						PhotoSize = PhotoSize.Custom,
						CustomPhotoSize = 50
					});
				}
			}

			if (imageFile != null)
			{
				// The chosen file is read from its start into memory and uploaded as a byte array.
				// The avatar, the profile and the dialog are refreshed only when the upload
				// succeeds.
				using var imageStream = imageFile.GetStream();
				using MemoryStream memoryStream = new MemoryStream();

				imageStream.Seek(0, SeekOrigin.Begin);
				imageStream.CopyTo(memoryStream);
				memoryStream.Position = 0;
				// Now you have a memory stream that is disconnected from the system-level stream
				// Call ToArray to get a byte array from the memory stream
				var fileBytes = memoryStream.ToArray();

				var isUploadAvatarSuccess = await SharedApp.AccountsService.UploadAvatar(fileBytes);
				if (isUploadAvatarSuccess)
				{
					RaisePropertyChanged("AvatarImage");
					await UpdateUserInfo();
					await ShowProfileUpdatedDialog();
				}
			}

			CanExecuteCommand = true;

		}

		/// <summary>
		/// After fetching, UserProfile is rebound from SharedApp.User. The three computed
		/// properties must be raised by hand because they read SharedApp.User.Profile rather than
		/// changing through UserProfile's setter.
		/// </summary>
		private async Task UpdateUserInfo()
		{
			await SharedApp.AccountsService.GetSelvinoUserProfile();

			if (SharedApp.User == null)
			{
				System.Diagnostics.Debug.WriteLine("Error, it should not be possible to get to the profile page without a user.");
			}
			else
			{
				UserProfile = SharedApp.User.Profile;
				RaisePropertyChanged("AvatarImage");
				RaisePropertyChanged("HomeAddressLabel");
				RaisePropertyChanged("WorkAddressLabel");
			}
		}

		private async void WorkTapped()
		{
			CanExecuteCommand = false;
			var navParam = new NavigationParameters();
            ActiveAddressSelectionMode = AddressMode.Work;
			navParam.Add("Work", "ProfilePage");
			navParam.Add("PickFromMap", false);

			await NavigationService.NavigateAsync("AddressSearchPage", navParam);

			CanExecuteCommand = true;
		}
	}
}
