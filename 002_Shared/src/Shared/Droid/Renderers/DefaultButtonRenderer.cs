/*
 * Makes every Xamarin.Forms Button on Android show its text on one line, by setting the native
 * control to single-line after the base renderer creates it.
 */
using Android.Content;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(Button), typeof(Shared.Droid.Renderers.DefaultButtonRenderer))]

namespace Shared.Droid.Renderers
{
    public class DefaultButtonRenderer : ButtonRenderer
    {
        public DefaultButtonRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Button> e)
        {
            base.OnElementChanged(e);
            Control.SetSingleLine(true);
        }
    }
}
