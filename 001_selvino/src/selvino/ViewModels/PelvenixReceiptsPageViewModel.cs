/*
 * Lists receipts from PelvenixService, newest departure first. The constructor starts the fetch
 * without awaiting it, and the sorted result replaces PelvenixReceiptList when it arrives.
 * Selecting a receipt opens SingleReceiptPage, and closing pops the modal page.
 */
using System.Collections.Generic;
using System.Linq;
using selvino.Services;
using Prism.AppModel;
using Prism.Commands;
using Prism.Navigation;
using Prism.Services;

namespace selvino.ViewModels
{
    public class PelvenixReceiptsPageViewModel : ViewModelBase
    {
        private List<PelvenixReceipt> pelvenixReceiptList;
        public DelegateCommand ClosePageCommand { get; }
        public DelegateCommand<object> SelectPelvenixReceiptCommand { get; }

        public PelvenixReceiptsPageViewModel(INavigationService navigationService, IPageDialogService pageDialogService) :
            base(navigationService, pageDialogService)
        {
            ClosePageCommand = new DelegateCommand(ClosePage).ObservesCanExecute(() => CanExecuteCommand);
            SelectPelvenixReceiptCommand = new DelegateCommand<object>(SelectPelvenixReceipt).ObservesCanExecute(() => CanExecuteCommand);

            // GetReceipts is async void, so the page can appear before the list is filled, and
            // errors from the fetch are not caught here.
            GetReceipts();
        }

        private async void GetReceipts()
        {
            var receipts = await PelvenixService.GetReceipts();

            PelvenixReceiptList =  receipts
                .Select(r => r)
                .OrderByDescending(r => r.DepartureTime)
                .ToList();
        }

        private async void SelectPelvenixReceipt(object obj)
        {
            // The as cast passes null on to SingleReceiptPage when the parameter is not a
            // PelvenixReceipt.
            var receipt = obj as PelvenixReceipt;
            await NavigationService.NavigateAsync("SingleReceiptPage", ("SelectedReceipt", receipt));
        }

        private async void ClosePage()
        {
            // Commands stay disabled until the modal back navigation finishes.
            CanExecuteCommand = false;

            await NavigationService.GoBackAsync(useModalNavigation: true);

            CanExecuteCommand = true;
        }

        [AutoInitialize("PelvenixReceiptList")]
        public List<PelvenixReceipt> PelvenixReceiptList
        {
            get => pelvenixReceiptList;
            set => SetProperty(ref pelvenixReceiptList, value);
        }
    }
}
