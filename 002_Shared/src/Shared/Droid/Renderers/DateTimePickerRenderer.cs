/*
 * Renders DateTimePickerControl as a row of wheel pickers for day, hour and minute, plus AM/PM
 * when the device uses a 12-hour clock. OnElementChanged inflates the layout for the clock format.
 * BuildValues then fills parallel arrays of underlying values and display labels, and each wheel's
 * index points into them. GetValuesFromDate turns a DateTime into wheel indices and
 * GetSelectedDate turns indices back into a DateTime. Every wheel change writes the rebuilt date
 * to the control and raises its date-changed notification. Today, captured in BuildValues, is the
 * origin of the day index in both directions.
 */
using System;
using System.Linq;
using Android.Content;
using Android.Text.Format;
using Android.Views;
using Android.Widget;
using Shared.Droid.Dependencies;
using SharedForms.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Java.Lang.Reflect;
using Java.Util;
using Android.Graphics;

[assembly: ExportRenderer(typeof(DateTimePickerControl), typeof(Shared.Droid.Renderers.DateTimePickerRenderer))]

namespace Shared.Droid.Renderers
{
    public class DateTimePickerRenderer : ViewRenderer<DateTimePickerControl, LinearLayout>
    {
		private readonly Context context;
		/// <summary>
		/// Step between minute entries. With 1 there are 60 entries; with 5 there would be 12 (0,
		/// 5, … 55), and dates would be rounded up to the next multiple.
		/// </summary>
		readonly int MinuteInterval = 1;
		/// <summary>
		/// DayValues, HourValues and MinuteValues hold the value behind each wheel index. Days,
		/// Hours, Minutes and Periods hold the label shown at the same index.
		/// </summary>
		DateTime[] DayValues;
        int[] HourValues;
        int[] MinuteValues; // cache for reusing in conversions
        string[] Days;
        string[] Hours;
        string[] Minutes;
        string[] Periods;

        /// <summary>
        /// Midnight of the day BuildValues ran; day index 0 stands for this date.
        /// </summary>
        DateTime Today;

        NumberPicker DatePicker;
        NumberPicker HourPicker;
        NumberPicker MinutePicker;
        NumberPicker PeriodPicker;

        /// <summary>
        /// Read once per element from the device setting. It decides the layout, the hour range and
        /// whether PeriodPicker exists.
        /// </summary>
        bool IsUsing24HourFormat = false;

        public DateTimePickerRenderer(Context c) : base(c)
        {
            this.context = c;
        }


        DateTimePickerControl FormsElement
        {
            get { return base.Element; }
        }
        /// <summary>
        /// Colors a NumberPicker by reading its private mSelectorWheelPaint field through Java
        /// reflection. The paint and the EditText child both get the color, and the paint also
        /// takes the EditText's typeface. Returns true once the first EditText child is handled. If
        /// reflection throws for a child, the error is swallowed and the search continues; false
        /// means no child could be colored.
        /// </summary>
        public static bool SetNumberPickerTextColor(NumberPicker numberPicker, Android.Graphics.Color color)
        {
            int count = numberPicker.ChildCount;
            for (int i = 0; i < count; i++)
            {
                Android.Views.View child = numberPicker.GetChildAt(i);
                if (child.GetType() == typeof(EditText))
                {
                    try
                    {
                        var selectorWheelPaintField = numberPicker.Class.GetDeclaredField("mSelectorWheelPaint");
                        selectorWheelPaintField.Accessible = true;

                        var et = (EditText)child;
                        et.SetTextColor(color);
                        var mSelectorWheelPaint = (Paint)selectorWheelPaintField.Get(numberPicker);
                        mSelectorWheelPaint.Color = color;
                        mSelectorWheelPaint.SetTypeface(et.Typeface);

                        numberPicker.Invalidate();
                        return true;
                    }
                    catch
                    {
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Moves the wheels to the current time with the same index mapping used at start-up. The
        /// value arrays are not rebuilt, so Today stays at the date BuildValues captured.
        /// </summary>
        public void Reset()
        {
            DateTime now = DateTime.Now;
            DisplayDate(now);
        }

        /// <summary>
        /// Rebuilds only the day labels, for example after a culture change. The handler is
        /// detached while the labels are swapped, so a value change caused by SetDisplayedValues
        /// does not write a date back to the control. The previous index is restored afterwards.
        /// </summary>
        public void HandleLocalizationChange()
        {
            SetDayValues();

            DatePicker.ValueChanged -= PickerValueChanged;

            var previousIndex = DatePicker.Value;
            DatePicker.SetDisplayedValues(Days);
            DatePicker.ValueChanged += PickerValueChanged;
            DatePicker.Value = previousIndex;
        }

        /// <summary>
        /// The day list starts at Today, runs through MaximumDate inclusive, and is capped at 30
        /// entries. If MaximumDate is seven days after today, the count is 7 + 1 = 8.
        /// </summary>
        private void SetDayValues()
        {
            var dayCount = (int)(Element.MaximumDate.Date - DateTime.Now.Date).TotalDays + 1;
            if (dayCount > 30)
            {
                dayCount = 30;
            }

            DayValues = Enumerable.Range(0, dayCount).Select(i => Today.AddDays(i)).ToArray();
            Days = DayValues.Select(d => FormatDay(d)).ToArray();
        }

        /// <summary>
        /// Builds the native view for a new element. If any required picker is missing from the
        /// inflated layout, the method returns early and no native control is set. Values and
        /// starting indices are computed before the wheels are configured. Each ValueChanged
        /// handler is attached only after that wheel's initial Value is set, so set-up does not
        /// write back to the control.
        /// </summary>
        protected override void OnElementChanged(ElementChangedEventArgs<DateTimePickerControl> e)
        {
            base.OnElementChanged(e);

            if (Element == null) return;

            IsUsing24HourFormat = DateFormat.Is24HourFormat(context);

            var inflater = Context.GetSystemService("layout_inflater") as LayoutInflater;
            if (inflater == null) return;

            var layout = IsUsing24HourFormat ? Resource.Layout.DateTimePicker24Hours : Resource.Layout.DateTimePicker;
            var linearLayout = (LinearLayout)inflater.Inflate(layout, null);
            if (linearLayout == null) return;

            DatePicker = linearLayout.FindViewById(Resource.Id.date_picker) as NumberPicker;
            if (DatePicker == null) return;

            HourPicker = linearLayout.FindViewById(Resource.Id.Time_HourPicker) as NumberPicker;
            if (HourPicker == null) return;

            MinutePicker = linearLayout.FindViewById(Resource.Id.Time_MinutePicker) as NumberPicker;
            if (MinutePicker == null) return;

            // PeriodPicker is looked up only in 12-hour mode and otherwise stays null. Later code
            // uses that null to tell the two modes apart.
            if (!IsUsing24HourFormat)
            {
                PeriodPicker = linearLayout.FindViewById(Resource.Id.Time_PeriodPicker) as NumberPicker;
                if (PeriodPicker == null) return;
            }

            BuildValues();

            var selected = GetValuesFromDate(FormsElement.Value);

            DatePicker.MinValue = 0;
            DatePicker.MaxValue = Days.Length - 1;
            DatePicker.SetDisplayedValues(Days);
            // The day wheel does not wrap, so scrolling past the last day does not jump back to
            // today. The hour and minute wheels do wrap.
            DatePicker.WrapSelectorWheel = false;
            // BlockDescendants keeps the inner EditText from taking focus, so the wheel cannot be
            // typed into.
            DatePicker.DescendantFocusability = DescendantFocusability.BlockDescendants;
            DatePicker.Value = selected.Item1;
            DatePicker.ValueChanged += PickerValueChanged;

            HourPicker.MinValue = 0;
            HourPicker.MaxValue = Hours.Length - 1;
            HourPicker.SetDisplayedValues(Hours);
            HourPicker.WrapSelectorWheel = true;
            HourPicker.DescendantFocusability = DescendantFocusability.BlockDescendants;
            HourPicker.Value = selected.Item2;
            HourPicker.ValueChanged += PickerValueChanged;

            MinutePicker.MinValue = 0;
            MinutePicker.MaxValue = Minutes.Length - 1;
            MinutePicker.SetDisplayedValues(Minutes);
            MinutePicker.WrapSelectorWheel = true;
            MinutePicker.DescendantFocusability = DescendantFocusability.BlockDescendants;
            MinutePicker.Value = selected.Item3;
            MinutePicker.ValueChanged += PickerValueChanged;

            if (PeriodPicker != null)
            {
                PeriodPicker.MinValue = 0;
                PeriodPicker.MaxValue = Periods.Length - 1;
                PeriodPicker.SetDisplayedValues(Periods);
                PeriodPicker.WrapSelectorWheel = false;
                PeriodPicker.DescendantFocusability = DescendantFocusability.BlockDescendants;
                PeriodPicker.Value = selected.Item4;
                PeriodPicker.ValueChanged += PickerValueChanged;
            }

            // The inflated layout becomes the native control only after every wheel is configured.
            SetNativeControl(linearLayout);
        }

        /// <summary>
        /// Any wheel change rebuilds the whole date from all wheels' current indices. In 24-hour
        /// mode the period index is passed as -1, which GetSelectedDate treats as no AM/PM
        /// adjustment. Value is set before SendDateChanged, so listeners see the new date.
        /// </summary>
        void PickerValueChanged(object sender, NumberPicker.ValueChangeEventArgs args)
        {
            if (FormsElement == null) return;

            FormsElement.Value = GetSelectedDate(DatePicker.Value, HourPicker.Value, MinutePicker.Value, PeriodPicker?.Value ?? -1);
            
            FormsElement.SendDateChanged();
        }

        /// <summary>
        /// A DateTime of unspecified kind is treated as local time. It is converted to milliseconds
        /// since the Unix epoch in UTC for Java.Util.Date, then formatted with the device locale's
        /// best pattern for weekday, month name and day of month.
        /// </summary>
        string FormatDay(DateTime date)
        {
            if (date.Kind == DateTimeKind.Unspecified)
            {
                date = DateTime.SpecifyKind(date, DateTimeKind.Local);
            }

            DateTime javaOffsetSource = date.ToUniversalTime();
            DateTime javaRef = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            long javaOffset = (long) (javaOffsetSource - javaRef).TotalMilliseconds;

            var javaDate = new Java.Util.Date(javaOffset);
#pragma warning disable CS0618 // Type or member is obsolete
            Locale locale = NativePlatformService.GetNativeLocale(System.Threading.Thread.CurrentThread.CurrentCulture);
#pragma warning restore CS0618 // Type or member is obsolete
            string pattern = DateFormat.GetBestDateTimePattern(locale, "EEEE MMMM d");
            
            return new Java.Text.SimpleDateFormat(pattern, locale).Format(javaDate);
        }

        /// <summary>
        /// Fills every value and label array from the current date and clock format. Hours run 1–12
        /// unpadded in 12-hour mode and 00–23 in 24-hour mode. Minutes run from 0 to 60 −
        /// MinuteInterval, always two digits.
        /// </summary>
        void BuildValues()
        {
            Today = DateTime.Now.Date;

            int chunks = 60 / MinuteInterval;

            SetDayValues();

            var hourStart = IsUsing24HourFormat ? 0 : 1;
            var hourCount = IsUsing24HourFormat ? 24 : 12;
            string hourFormatString = IsUsing24HourFormat ? "D2" : "D";
            HourValues = Enumerable.Range(hourStart, hourCount).ToArray();
            Hours = HourValues.Select(h => h.ToString(hourFormatString)).ToArray();

            MinuteValues = Enumerable.Range(0, chunks).Select(m => m * MinuteInterval).ToArray();
            Minutes = MinuteValues.Select(m => m.ToString("D2")).ToArray();

            // The period labels come from the locale's "a" pattern applied to 01:00 and 13:00
            // today, so index 0 is the morning label and index 1 the afternoon one.
            var date = Today.AddHours(1);
            var end = date.AddHours(12);

            Java.Util.Calendar cal;
#pragma warning disable CS0618 // Type or member is obsolete
            var displayDate = NativePlatformService.GetAndroidDate(date, out cal);
            var displayEndDate = NativePlatformService.GetAndroidDate(end, out cal);
#pragma warning restore CS0618 // Type or member is obsolete

            var sdf = new Java.Text.SimpleDateFormat("a");
            Periods = new string[2]
            {
                sdf.Format(displayDate),
                sdf.Format(displayEndDate)
            };
		}

        /// <summary>
        /// Turns wheel indices back into a date. In 12-hour mode, 12 first becomes 0 and the period
        /// then adds 12 hours: 12 with period 0 gives 0:xx, 12 with period 1 gives 12:xx, and 3
        /// with period 1 gives 15:xx. A period index of -1 leaves the 24-hour value unchanged.
        /// </summary>
        DateTime GetSelectedDate(int dateIndex, int hourIndex, int minuteIndex, int periodIndex)
        {
            var date = DayValues[dateIndex];
            var hour = HourValues[hourIndex];

            if (periodIndex >= 0)
            {
                if (hour == 12)
                {
                    hour = 0;
                }

                hour += 12 * periodIndex;
            }

            var minute = MinuteValues[minuteIndex];

            return date + new TimeSpan(0, hour, minute, 0);
        }

        void DisplayDate(DateTime date)
        {
            var selected = GetValuesFromDate(date);

            DatePicker.Value = selected.Item1;
            HourPicker.Value = selected.Item2;
            MinutePicker.Value = selected.Item3;

            if (PeriodPicker != null)
                PeriodPicker.Value = selected.Item4;
        }

        /// <summary>
        /// Inverse of GetSelectedDate, returning day, hour, minute and period indices. A minute
        /// between steps is rounded up to the next multiple of MinuteInterval, which can roll over
        /// the hour or day. The day index counts whole days after Today. In 12-hour mode, 0:30 maps
        /// to hour 12 at index 11 with period 0, and 15:45 maps to hour 3 at index 2 with period 1.
        /// </summary>
        System.Tuple<int, int, int, int> GetValuesFromDate(DateTime date)
        {
            var minute = date.Minute;
            var excess = minute % MinuteInterval;

            // Round up if we don't have a good minute value
            if (excess != 0)
            {
                date = date.AddMinutes(MinuteInterval - excess);
                minute = date.Minute;
            }

            var day = (int)(date.Date - Today).TotalDays;

            var hour = date.Hour;

            if (!IsUsing24HourFormat)
            {
                hour %= 12;

                if (hour == 0)
                {
                    hour = 12;
                }
            }

            var hourIndex = IsUsing24HourFormat ? hour : hour - 1;

            var minuteIndex = MinuteValues.ToList().IndexOf(minute);
            var periodIndex = date.Hour < 12 ? 0 : 1;

            return new System.Tuple<int, int, int, int>(day, hourIndex, minuteIndex, periodIndex);
        }
    }
}
