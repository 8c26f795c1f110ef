/*
 * Builds the whole application resource dictionary in code from one accent colour. Colours are
 * stored both as Color for XAML and as the hex text for code that needs a string, such as map
 * layer colours. It also adds two font names, two button styles and two animation file names.
 */
using Xamarin.Forms;

namespace selvino.Resources.AppThemes
{
    /// <summary>
    /// Every app-level key the views and code look up. App.ConfigureBrand replaces the whole
    /// application dictionary with a brand theme, so each theme holds them all; a brand gives its
    /// accent colour.
    /// </summary>
    public class BaseTheme : ResourceDictionary
    {
        private const string AccentBlack = "#222222";

        /// <summary>
        /// accentColor must be text Color.FromHex accepts; the same value feeds the accent Color,
        /// its string twin and LargeButtonStyle's background.
        /// </summary>
        public BaseTheme(string accentColor)
        {
            Add("AppAccentColor", Color.FromHex(accentColor));
            Add("AppAccentColorString", accentColor);
            Add("AppAccentBlackColor", Color.FromHex(AccentBlack));
            Add("AppAccentBlackColorString", AccentBlack);
            Add("AppAccentBusinessColor", Color.FromHex("#37474F"));
            Add("LightBackgroundColor", Color.FromHex("#F2F2F2"));
            Add("LightTextColor", Color.FromHex("#9E9E9E"));
            Add("RuleColor", Color.FromHex("#E0E0E0"));
            Add("RatingLabelColor", Color.FromHex("#757575"));
            Add("BoldFontName", "sans-serif-medium");
            Add("RegularFontName", "sans-serif");
            // Added under an explicit key, so these styles apply only where a view references
            // them, not to every Button.
            Add("LargeButtonStyle", new Style(typeof(Button))
            {
                Setters =
                {
                    new Setter { Property = Button.HeightRequestProperty, Value = 50.0 },
                    new Setter { Property = Button.BackgroundColorProperty, Value = Color.FromHex(accentColor) },
                    new Setter { Property = Button.TextColorProperty, Value = Color.White },
                    new Setter { Property = Button.FontFamilyProperty, Value = "sans-serif-medium" }
                }
            });
            Add("SmallButtonStyle", new Style(typeof(Button))
            {
                Setters =
                {
                    new Setter { Property = Button.HeightRequestProperty, Value = 32.0 },
                    new Setter { Property = Button.BackgroundColorProperty, Value = Color.FromHex(AccentBlack) },
                    new Setter { Property = Button.TextColorProperty, Value = Color.White },
                    new Setter { Property = Button.FontSizeProperty, Value = 12.0 }
                }
            });
            // Only file names are stored; whatever plays the animation resolves the files.
            Add("LoadingIndicatorLottie", "loading.json");
            Add("SplashLottie", "splash.json");
        }
    }
}
