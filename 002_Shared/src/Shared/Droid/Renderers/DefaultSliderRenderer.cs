/*
 * Tints the track and thumb of every Slider with the AppAccentColor application resource.
 */
using Android.Content;
using Android.Widget;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(Slider), typeof(Shared.Droid.Renderers.DefaultSliderRenderer))]

namespace Shared.Droid.Renderers
{
    public class DefaultSliderRenderer : SliderRenderer
    {
        public DefaultSliderRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Slider> e)
        {
            base.OnElementChanged(e);

            // Runs only when a new element is attached. AppAccentColor must exist in
            // Application.Current.Resources and hold a Forms Color, or the lookup or the cast
            // throws. SrcIn tints only the drawn pixels, so the drawables keep their shapes.
            if (e.NewElement != null)
            {
                var accentColor = (Color) Application.Current.Resources["AppAccentColor"]; //Color like on Control<Slider>.MinimumTrackColor seems to be ignored

                Control.ProgressDrawable.SetColorFilter(accentColor.ToAndroid(), Android.Graphics.PorterDuff.Mode.SrcIn);
                Control.Thumb.SetColorFilter(accentColor.ToAndroid(), Android.Graphics.PorterDuff.Mode.SrcIn);
            }
        }
    }
}
