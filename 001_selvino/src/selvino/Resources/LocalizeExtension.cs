using System;
using SharedForms.Resources;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace selvino.Resources
{
    /// <summary>
    /// {ui:Localize Key=X} or {ui:Localize X}: the text of key X. The service provider is never
    /// read, so code may call ProvideValue(null).
    /// </summary>
    [ContentProperty("Key")]
    public class LocalizeExtension : IMarkupExtension
    {
        public string Key { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            return LocalizationHelper.GetLocalizedString(Key);
        }
    }
}
