using System;
using System.Globalization;
using Xamarin.Forms;

namespace SharedForms.Views.Converters
{
    /// <summary>
    /// Puts spaces on both sides of the text so it does not touch the button's edges; the
    /// parameter is the number of spaces per side (2 when none is given).
    /// </summary>
    public class TextPadderConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var padding = new string(' ', parameter == null ? 2 : int.Parse(parameter.ToString()));
            return padding + value + padding;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
