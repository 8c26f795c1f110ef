/*
 * Replaces the renderer for every Editor. The native multiline text field gets a transparent
 * GradientDrawable as its background instead of the default one, which removes the default
 * underline.
 */
using Android.Content;
using Android.Content.Res;
using Android.Graphics.Drawables;
using Android.Widget;
using AndroidX.Core.View;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Color = Android.Graphics.Color;

[assembly: ExportRenderer(typeof(Editor), typeof(Test.Mobile.Apps.Droid.Renderers.EditorWithoutUnderlineRenderer))]

namespace Test.Mobile.Apps.Droid.Renderers
{
    public class EditorWithoutUnderlineRenderer : EditorRenderer
    {
        public EditorWithoutUnderlineRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Editor> e)
        {
            base.OnElementChanged(e);
            // Control is null until the base renderer creates it, so the background is set only
            // once the control exists.
            if (Control != null)
            {
                var gradientDrawable = new GradientDrawable();
                gradientDrawable.SetColor((int) Color.Transparent);
                Control.SetBackground(gradientDrawable);
            }
        }
    }
}
