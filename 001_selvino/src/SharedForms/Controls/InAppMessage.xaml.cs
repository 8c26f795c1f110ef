/*
 * Shows a toast banner that slides down from the top of the screen whenever a ToastMessageEvent is
 * published through the shared event aggregator. The constructor hides the view, binds it to
 * itself and subscribes ShowToast. ShowToast copies the message into the bindable properties,
 * places the view just above the screen and animates it into place. The auto-hide timer or the
 * close button then slides it back up and hides it.
 */
using System;
using SharedForms.Events;
using SharedForms.Models;
using Shared.Forms;
using Prism.Navigation;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using FFImageLoading.Transformations;
using System.Threading.Tasks;
using FFImageLoading.Forms;

namespace SharedForms.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class InAppMessage : ContentView
    {
        /// <summary>
        /// These bindable properties carry the message fields to the XAML, with an empty string or
        /// false as their defaults.
        /// </summary>
        public static readonly BindableProperty TextProperty =
            BindableProperty.Create("Text", typeof(string), typeof(InAppMessage),
                                    defaultValue: string.Empty);

        public static readonly BindableProperty DescriptionProperty =
            BindableProperty.Create("Description", typeof(string), typeof(InAppMessage),
                                    defaultValue: string.Empty);

        public static readonly BindableProperty IsDeveloperProperty =
            BindableProperty.Create("IsDeveloper", typeof(bool), typeof(InAppMessage),
                                    defaultValue: false);

        /// <summary>
        /// Counts the messages shown, so an auto-hide timer hides only its own message.
        /// </summary>
        private int shownMessages;

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public string Description
        {
            get => (string)GetValue(DescriptionProperty);
            set => SetValue(DescriptionProperty, value);
        }

        public bool IsDeveloper
        {
            get => (bool)GetValue(IsDeveloperProperty);
            set => SetValue(IsDeveloperProperty, value);
        }

        public InAppMessage()
        {
            InitializeComponent();

            // The view starts hidden because ShowToast only shows a message while IsVisible is
            // false.
            this.IsVisible = false;
            BindingContext = this;
            // Subscribe to the event stream
            SharedApp.EventAggregator.GetEvent<ToastMessageEvent>().Subscribe(ShowToast);
        }

        void ShowToast(ErrorModel message)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                // A message that arrives while another is visible is dropped, not queued. A
                // message with an empty DisplayError is shown only when IsDeveloper is true.
                if (!this.IsVisible && (!string.IsNullOrEmpty(message.DisplayError) || message.IsDeveloper))
                {
                    Text = message.DisplayError;
                    Description = message.DeveloperMessage;
                    IsDeveloper = message.IsDeveloper;
                    var iOSSafeArea = SharedApp.NativePlatformService.GetDeviceSafeArea();
                    // The start position puts the view fully above the top edge. For example, with
                    // a Height of 80 and a safe-area top of 44, it starts at -154 and slides to
                    // 49.
                    this.TranslationY = -this.Height - 30 - iOSSafeArea.Top;
                    IsVisible = true;
                    var shown = ++shownMessages;
                    await this.TranslateTo(0, 5 + iOSSafeArea.Top, 250, Easing.SinInOut);
                    
                    if (message.AutoHideMessage)
                    {
                        // The 2.5 second wait runs off the UI thread, and the hide is marshalled
                        // back to it. A message shown since then stays.
                        _ = Task.Run(async delegate
                        {
                            await Task.Delay(2500);
                            Device.BeginInvokeOnMainThread(async delegate {
                                // ShowToast ignores messages while the view is visible, so a
                                // mismatch here means the toast was closed and a newer one was
                                // shown during the wait.
                                if (shown != shownMessages) return;
                                await this.TranslateTo(0, -this.Height - 30 - iOSSafeArea.Top, 250, Easing.SinInOut);
                                IsVisible = false;
                            });
                        });
                    }
                }
            });
        }

        void CloseButton_Tapped(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                // This slide takes 500 ms, twice as long as the show animation. Its target leaves
                // out the safe-area top, which the auto-hide target includes.
                await this.TranslateTo(0, -this.Height - 30, 500, Easing.SinInOut);
                IsVisible = false;
            });
        }
    }
}
