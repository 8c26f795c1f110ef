// Stands in for Prism.Forms: alerts and action sheets shown on the current page.
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Prism.Services
{
    /// <summary>
    /// Prism's dialog service also builds action sheets from IActionSheetButton objects; only the
    /// string-button forms exist here.
    /// </summary>
    public interface IPageDialogService
    {
        Task DisplayAlertAsync(string title, string message, string cancelButton);

        Task<bool> DisplayAlertAsync(string title, string message, string acceptButton, string cancelButton);

        Task<string> DisplayActionSheetAsync(string title, string cancelButton, string destroyButton, params string[] otherButtons);
    }

    public class PageDialogService : IPageDialogService
    {
        public Task DisplayAlertAsync(string title, string message, string cancelButton)
        {
            return CurrentPage.DisplayAlert(title, message, cancelButton);
        }

        public Task<bool> DisplayAlertAsync(string title, string message, string acceptButton, string cancelButton)
        {
            return CurrentPage.DisplayAlert(title, message, acceptButton, cancelButton);
        }

        public Task<string> DisplayActionSheetAsync(string title, string cancelButton, string destroyButton, params string[] otherButtons)
        {
            return CurrentPage.DisplayActionSheet(title, cancelButton, destroyButton, otherButtons);
        }

        // The top modal page, else the main page.
        private static Page CurrentPage
        {
            get
            {
                var mainPage = Application.Current.MainPage;
                var modalStack = mainPage.Navigation.ModalStack;
                return modalStack.Count > 0 ? modalStack[modalStack.Count - 1] : mainPage;
            }
        }
    }
}
