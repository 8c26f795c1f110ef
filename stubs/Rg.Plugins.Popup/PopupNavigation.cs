// Stand-in for Rg.Plugins.Popup's PopupNavigation: keeps the popup stack and sends the pages' appearing and disappearing; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Contracts;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Services
{
    public static class PopupNavigation
    {
        public static IPopupNavigation Instance { get; } = new PopupNavigationImplementation();
    }

    internal class PopupNavigationImplementation : IPopupNavigation
    {
        private readonly List<PopupPage> stack = new List<PopupPage>();

        public IReadOnlyList<PopupPage> PopupStack => stack.AsReadOnly();

        /// <summary>
        /// animate is ignored and the returned task is already complete, whereas Rg.Plugins.Popup
        /// completes it only once the page is shown.
        /// </summary>
        public Task PushAsync(PopupPage page, bool animate = true)
        {
            stack.Add(page);
            page.Parent = Application.Current;
            page.SendAppearing();
            return Task.CompletedTask;
        }

        public Task PopAsync(bool animate = true)
        {
            if (stack.Count == 0)
            {
                return Task.FromException(new IndexOutOfRangeException("No Page in PopupStack"));
            }
            var page = stack[stack.Count - 1];
            stack.RemoveAt(stack.Count - 1);
            page.SendDisappearing();
            page.Parent = null;
            return Task.CompletedTask;
        }
    }
}
