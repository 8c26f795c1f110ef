/*
 * Lists the current user's Miritec orders and lets the user cancel one after confirming. The list
 * is fetched on every navigation to the page and fetched again after each cancellation, so the
 * page shows what the service returns rather than editing the list locally.
 */
using System;
using System.Collections.Generic;
using selvino.Services;
using Prism.Navigation;
using Prism.Commands;
using Prism.Services;
using Shared.Forms;
using SharedForms.Resources;

namespace selvino.ViewModels
{
    public class MiritecOrdersPageViewModel : ViewModelBase
    {
        private List<MiritecOrder> miritecOrderList;

        public MiritecOrdersPageViewModel(INavigationService navigationService, IPageDialogService dialogService) : base(navigationService, dialogService)
        {
            this.ClosePageCommand = new DelegateCommand(this.ClosePage);
            this.CancelMiritecOrderCommand = new DelegateCommand<string>(this.CancelMiritecOrder);
        }

        /// <summary>
        /// Id must be a GUID string, since Guid.Parse throws FormatException otherwise; nothing
        /// happens if the user answers no.
        /// </summary>
        private async void CancelMiritecOrder(string Id)
        {
            if (await this.PageDialogService.DisplayAlertAsync(LocalizationHelper.GetLocalizedString("CancelOrder"), LocalizationHelper.GetLocalizedString("Order_ConfirmCancel"), LocalizationHelper.GetLocalizedString("Label_Yes"), LocalizationHelper.GetLocalizedString("Label_No")))
            {
                await MiritecService.CancelMiritecOrder(Guid.Parse(Id));

                this.MiritecOrderList = await MiritecService.GetMyMiritecOrders();
            }
        }

        public List<MiritecOrder> MiritecOrderList
        {
            get { return this.miritecOrderList; }
            set { this.SetProperty(ref this.miritecOrderList, value); }
        }

        public DelegateCommand ClosePageCommand { get; }
        public DelegateCommand<string> CancelMiritecOrderCommand { get; }

        public override async void OnNavigatedTo(INavigationParameters parameters)
        {
            base.OnNavigatedTo(parameters);
            this.MiritecOrderList = await MiritecService.GetMyMiritecOrders();
        }

        private async void ClosePage()
        {
            await this.NavigationService.GoBackAsync(useModalNavigation: true);
        }
    }
}
