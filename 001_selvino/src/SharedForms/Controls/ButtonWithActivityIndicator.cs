/*
 * Puts a Button and an ActivityIndicator in the same single Grid cell, so they take the same space
 * and only one is visible at a time. The control's own bindable properties reach the inner button
 * through bindings whose source is the control itself. IsBusy decides which of the two shows.
 */
using System.Windows.Input;
using Xamarin.Forms;

namespace SharedForms.Controls
{
    /// <summary>
    /// A button that gives way to a spinning indicator while IsBusy is true.
    /// </summary>
    public class ButtonWithActivityIndicator : ContentView
    {
        public static readonly BindableProperty TextProperty =
            BindableProperty.Create(nameof(Text), typeof(string), typeof(ButtonWithActivityIndicator));

        public static readonly BindableProperty IsBusyProperty =
            BindableProperty.Create(nameof(IsBusy), typeof(bool), typeof(ButtonWithActivityIndicator), false, propertyChanged: OnIsBusyChanged);

        public static readonly BindableProperty ButtonCommandProperty =
            BindableProperty.Create(nameof(ButtonCommand), typeof(ICommand), typeof(ButtonWithActivityIndicator));

        /// <summary>
        /// -1 is the Xamarin.Forms value for no explicit height request, so by default the button
        /// sizes itself.
        /// </summary>
        public static readonly BindableProperty ButtonHeightRequestProperty =
            BindableProperty.Create(nameof(ButtonHeightRequest), typeof(double), typeof(ButtonWithActivityIndicator), -1d);

        /// <summary>
        /// Color.Default keeps the platform's own button colours until a value is set.
        /// </summary>
        public static readonly BindableProperty ButtonBackgroundColorProperty =
            BindableProperty.Create(nameof(ButtonBackgroundColor), typeof(Color), typeof(ButtonWithActivityIndicator), Color.Default);

        public static readonly BindableProperty ButtonTextColorProperty =
            BindableProperty.Create(nameof(ButtonTextColor), typeof(Color), typeof(ButtonWithActivityIndicator), Color.Default);

        private readonly Button button = new Button();
        /// <summary>
        /// IsRunning is fixed at true, so the spinner runs whenever it is visible; only visibility
        /// is toggled.
        /// </summary>
        private readonly ActivityIndicator indicator = new ActivityIndicator { IsRunning = true, IsVisible = false };

        public ButtonWithActivityIndicator()
        {
            // The source is this control, so these bindings work whatever BindingContext the page
            // gives it; the button's inherited context plays no part.
            button.SetBinding(Button.TextProperty, new Binding(nameof(Text), source: this));
            button.SetBinding(Button.CommandProperty, new Binding(nameof(ButtonCommand), source: this));
            button.SetBinding(HeightRequestProperty, new Binding(nameof(ButtonHeightRequest), source: this));
            button.SetBinding(BackgroundColorProperty, new Binding(nameof(ButtonBackgroundColor), source: this));
            button.SetBinding(Button.TextColorProperty, new Binding(nameof(ButtonTextColor), source: this));

            // The indicator takes the same height request as the button, so the control's height
            // stays the same when they swap.
            indicator.SetBinding(HeightRequestProperty, new Binding(nameof(ButtonHeightRequest), source: this));

            // Both children sit in row 0, column 0; the indicator is added last, so it draws above
            // the button.
            Content = new Grid { Children = { button, indicator } };
        }

        /// <summary>
        /// Runs only when the value actually changes. Because the default is false, the starting
        /// state (button shown, indicator hidden) comes from the field initialisers, not from this
        /// handler.
        /// </summary>
        private static void OnIsBusyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = (ButtonWithActivityIndicator)bindable;
            control.button.IsVisible = !(bool)newValue;
            control.indicator.IsVisible = (bool)newValue;
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public bool IsBusy
        {
            get { return (bool)GetValue(IsBusyProperty); }
            set { SetValue(IsBusyProperty, value); }
        }

        public ICommand ButtonCommand
        {
            get { return (ICommand)GetValue(ButtonCommandProperty); }
            set { SetValue(ButtonCommandProperty, value); }
        }

        public double ButtonHeightRequest
        {
            get { return (double)GetValue(ButtonHeightRequestProperty); }
            set { SetValue(ButtonHeightRequestProperty, value); }
        }

        public Color ButtonBackgroundColor
        {
            get { return (Color)GetValue(ButtonBackgroundColorProperty); }
            set { SetValue(ButtonBackgroundColorProperty, value); }
        }

        public Color ButtonTextColor
        {
            get { return (Color)GetValue(ButtonTextColorProperty); }
            set { SetValue(ButtonTextColorProperty, value); }
        }
    }
}
