using System;
using System.Collections.Generic;
using System.Globalization;
using FFImageLoading.Transformations;
using FFImageLoading.Work;
using Xamarin.Forms;

namespace SharedForms.Views.Converters
{
    /// <summary>
    /// Tints a star in the app's accent colour when it is starred and grey when it is not.
    /// </summary>
    public class StarSvgColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var color = (bool)value ? (string)Application.Current.Resources["AppAccentColorString"] : "#CCCCCC";
            return new List<ITransformation> { new TintTransformation { HexColor = color, EnableSolidColor = true } };
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
