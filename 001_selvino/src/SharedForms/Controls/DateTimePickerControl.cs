/*
 * Declares the bindable surface shared by a page and a platform renderer. Value, the allowed range
 * and the text colour go in. The chosen time comes back through the two-way Value, and DateChanged
 * tells listeners that a pick has been written.
 */
using System;
using Xamarin.Forms;

namespace SharedForms.Controls
{
    /// <summary>
    /// Day, hour and minute wheels drawn by the platform renderer, which writes the chosen time
    /// to Value and then calls SendDateChanged.
    /// </summary>
    public class DateTimePickerControl : View
    {
        /// <summary>
        /// TwoWay by default, so a binding to a view-model property receives the renderer's writes
        /// without setting Mode in XAML.
        /// </summary>
        public static readonly BindableProperty ValueProperty =
            BindableProperty.Create(nameof(Value), typeof(DateTime), typeof(DateTimePickerControl), default(DateTime), BindingMode.TwoWay);

        /// <summary>
        /// MinimumDate and MaximumDate default to DateTime.MinValue; this class never checks that
        /// Value lies between them.
        /// </summary>
        public static readonly BindableProperty MinimumDateProperty =
            BindableProperty.Create(nameof(MinimumDate), typeof(DateTime), typeof(DateTimePickerControl), default(DateTime));

        public static readonly BindableProperty MaximumDateProperty =
            BindableProperty.Create(nameof(MaximumDate), typeof(DateTime), typeof(DateTimePickerControl), default(DateTime));

        public static readonly BindableProperty TextColorProperty =
            BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(DateTimePickerControl), Color.Default);

        public event EventHandler DateChanged;

        public DateTime Value
        {
            get { return (DateTime)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public DateTime MinimumDate
        {
            get { return (DateTime)GetValue(MinimumDateProperty); }
            set { SetValue(MinimumDateProperty, value); }
        }

        public DateTime MaximumDate
        {
            get { return (DateTime)GetValue(MaximumDateProperty); }
            set { SetValue(MaximumDateProperty, value); }
        }

        public Color TextColor
        {
            get { return (Color)GetValue(TextColorProperty); }
            set { SetValue(TextColorProperty, value); }
        }

        /// <summary>
        /// Public because only the declaring class may raise an event, so the renderer calls this
        /// instead; it does nothing when there are no subscribers.
        /// </summary>
        public void SendDateChanged()
        {
            DateChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
