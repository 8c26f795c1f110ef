/*
 * Base class for the page view models. It holds the navigation and dialog services, the Title,
 * IsLoading and CanExecuteCommand bindables that derived commands observe, and empty Prism
 * navigation and destruction hooks for overriding. Each instance subscribes to
 * NoConnectionToServiceEvent and shows a retry dialog while offline, using a semaphore so repeated
 * events are handled one at a time.
 */
using Prism.AppModel;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services;
using Shared.Forms;
using SharedForms.Events;
using SharedForms.Resources;
using System;
using System.Threading;
using Microsoft.AppCenter.Crashes;

namespace selvino.ViewModels
{
    public class ViewModelBase : BindableBase, INavigationAware, IDestructible, IAutoInitialize
    {
        /// <summary>
        ///     An object used to lock access to dialog display as there could be cases where
        ///     multiple API calls are made for the same call on an offline device.
        /// </summary>
        private readonly SemaphoreSlim offlineSemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        ///     Backing store for visibility of the no network dialog.
        /// </summary>
        private bool isOfflineDialogVisible;

        public ViewModelBase(INavigationService navigationService, IPageDialogService pageDialogService)
        {
            NavigationService = navigationService;
            PageDialogService = pageDialogService;
            SharedApp.EventAggregator.GetEvent<NoConnectionToServiceEvent>().Subscribe(ShowNoNetworkConnectionMessage);

        }

        #region Properties

        private string title;
        private bool isLoading;
        /// <summary>
        /// Starts true so commands built with ObservesCanExecute are enabled at once. Derived view
        /// models clear it during long operations.
        /// </summary>
        private bool canExecuteCommand = true;

        /// <summary>
        ///     A property used to set the current page title
        /// </summary>
        public string Title
        {
            get => title;
            set => SetProperty(ref title, value);
        }
        public bool IsLoading
        {
            get => isLoading;
            set => SetProperty(ref isLoading, value);
        }
        public bool CanExecuteCommand
        {
            get => canExecuteCommand;
            set => SetProperty(ref canExecuteCommand, value);
        }
        protected INavigationService NavigationService { get; }
        public IPageDialogService PageDialogService { get; }
        #endregion


        #region Methods

        /// <inheritdoc />
        public virtual void Destroy() {}

        /// <inheritdoc />
        public virtual void OnNavigatedFrom(INavigationParameters parameters) {}

        /// <inheritdoc />
        public virtual void OnNavigatedTo(INavigationParameters parameters) {}

        /// <summary>
        /// Callers queue on the semaphore. One that enters while online does nothing; one that
        /// enters while still offline shows the dialog again after the previous one has closed.
        /// </summary>
        private async void ShowNoNetworkConnectionMessage()
        {
            try
            {
                await offlineSemaphore.WaitAsync();

                if (SharedApp.DoIHaveInternet() || isOfflineDialogVisible)
                {
                    return;
                }

                isOfflineDialogVisible = true;

                var retryConnection = await PageDialogService.DisplayAlertAsync(LocalizationHelper.GetLocalizedString("Header_NoConnection"),
                    LocalizationHelper.GetLocalizedString("Message_NoConnection"),
                    LocalizationHelper.GetLocalizedString("Error_TryAgain"),
                    LocalizationHelper.GetLocalizedString("Cancel"));

                // Choosing the try-again button reloads the user profile. Either way the flag is
                // then cleared, and if no user is set afterwards the page navigates to
                // DriverDashboardPage.
                if (retryConnection)
                {
                    isOfflineDialogVisible = false;
                    await SharedApp.AccountsService.GetSelvinoUserProfile();

                }

                isOfflineDialogVisible = false;
                if (SharedApp.User == null)
                {
                    await NavigationService.NavigateAsync("DriverDashboardPage");
                }
                // Returns inside try still run the finally block, which releases the semaphore.
                return;
            }
            catch (Exception e)
            {
                // Failures in the connectivity check, the dialog or the profile reload are
                // reported to App Center with a tag and are not rethrown.
                Crashes.TrackError(e, new System.Collections.Generic.Dictionary<string, string>{{"No connection", "Internet check or user dialog failed"}});
            }
            finally
            {
                offlineSemaphore.Release();
            }
        }

        #endregion
    }
}
