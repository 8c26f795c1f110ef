using System;
using System.Globalization;
using Xamarin.Forms;

namespace SharedForms.Views.Converters
{
    /// <summary>
    /// A company's rating as label text with one decimal, e.g. 4.5.
    /// </summary>
    public class CompanyRatingLabelConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return System.Convert.ToDouble(value).ToString("0.0", culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
