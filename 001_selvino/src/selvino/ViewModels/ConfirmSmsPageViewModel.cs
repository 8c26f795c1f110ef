/*
 * Runs the second login step: it takes the phone number handed over by the phone number page,
 * checks it together with the SMS code the user typed, and logs in. Before login it makes sure a
 * device client exists, creating and persisting one if needed. On success it stores the access
 * token, resumes background jobs and picks the next page by app name and profile completeness. The
 * confirm command is disabled for the whole run through CanNavigate, so one tap handles one login
 * attempt.
 */
using System;
using SharedForms.Models;
using SharedForms.Events;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;
using SharedForms;
using SharedForms.Helpers;
using Shared.Forms;
using selvino.Views;
using selvino.Views.Driver;

namespace selvino.ViewModels
{
    public class ConfirmSmsPageViewModel : ViewModelBase
    {
        string smsCode;
        string errorLabel;
        bool canNavigate;

        public string PhoneNumber { get; private set; }

        public DelegateCommand SMSConfirmedCommand { get; }

        public string SmsCode { get => smsCode; set => SetProperty(ref smsCode, value); }
        public string ErrorLabel { get => errorLabel; set => SetProperty(ref errorLabel, value); }

        public bool CanNavigate { get => canNavigate; set => SetProperty(ref canNavigate, value); }

        public ConfirmSmsPageViewModel(INavigationService navigationService, IPageDialogService pageDialogService)
            : base(navigationService, pageDialogService)
        {
            // ObservesCanExecute ties the command to CanNavigate, so setting that flag to false
            // greys out the button while NavigateToMap awaits.
            SMSConfirmedCommand = new DelegateCommand(NavigateToMap).ObservesCanExecute(() => CanNavigate);
            CanNavigate = true;
        }

        public override void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);
            // If the caller passed no "PhoneNumber", TryGetValue leaves null, which becomes "" and
            // makes NavigateToMap return early.
            parameters.TryGetValue("PhoneNumber", out string phoneNumber);
            PhoneNumber = phoneNumber ?? "";
        }

        async void NavigateToMap()
        {
            // Both flags are restored on every exit path below, so the button is usable again
            // after an empty input, a failed login or a finished navigation.
            CanNavigate = false;
            IsLoading = true;

            if (string.IsNullOrEmpty(PhoneNumber) || string.IsNullOrEmpty(SmsCode))
            {
                CanNavigate = true;
                IsLoading = false;
                return;
            }

            // A device client must exist before login; it is created and stored under
            // "SelvinoClient" so the next start can reuse it.
            if (SharedApp.User?.DeviceClient == null)
            {
                // If creation fails, nothing is stored and login is still attempted with the
                // current user state.
                var result = await SharedApp.AccountsService.CreateDevice();
                if (result.IsSuccess)
                {
                    SharedApp.User = new User { DeviceClient = result.Success };
                    await SharedApp.StorageService.SaveValueAsStringAsync("SelvinoClient", Newtonsoft.Json.JsonConvert.SerializeObject(SharedApp.User.DeviceClient));
                }
            }

            if (await SharedApp.AccountsService.Login(PhoneNumber, SmsCode))
            {
                // The old stored token is removed first, then whatever SharedApp.User.AccessToken
                // holds after Login is saved as JSON.
                SharedApp.StorageService.RemoveValue("AccessToken");
                await SharedApp.StorageService.SaveValueAsStringAsync("AccessToken", Newtonsoft.Json.JsonConvert.SerializeObject(SharedApp.User.AccessToken));
                selvino.Helpers.JobHelper.ResumeAllJobs();

                if (SharedApp.AppName == "no.melmetia.norviriadriver")
                {
                    // This absolute URI starts a new navigation stack with the driver dashboard
                    // inside the master-detail page, instead of pushing onto the login pages.
                    await NavigationService.NavigateAsync($"selvino:///{nameof(NorviriaMasterDetailPage)}/{nameof(DriverDashboardPage)}");
                }
                else if (SharedApp.User?.Profile != null)
                {
                    // Any missing email, surname or given name sends the user to profile
                    // registration; that page opens with empty fields because no "UserProfile"
                    // parameter is passed here.
                    if (string.IsNullOrEmpty(SharedApp.User.Profile.Email) ||
                        string.IsNullOrEmpty(SharedApp.User.Profile.Surname) ||
                        string.IsNullOrEmpty(SharedApp.User.Profile.GivenName))
                    {
                        await NavigationService.NavigateAsync(nameof(RegisterUserProfile));
                    }
                    else
                    {
                        // A complete profile closes the modal login flow, and the event lets other
                        // listeners reload the user.
                        _ = await NavigationService.GoBackAsync(useModalNavigation: true, animated: true);
                        SharedApp.EventAggregator.GetEvent<UpdateUserEvent>().Publish();
                    }
                }
            }
            IsLoading = false;
            CanNavigate = true;
        }
    }
}
