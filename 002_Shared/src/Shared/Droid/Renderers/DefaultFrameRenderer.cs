/*
 * Replaces the renderer for every Frame. It clears the control's state list animator, then gives
 * both the renderer view and its native control a fixed elevation of 9.
 */
using AndroidX.Core.View;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views;
using Xamarin.Forms;
using Page = Xamarin.Forms.Page;
using Xamarin.Forms.Platform.Android.AppCompat;

[assembly: ExportRenderer(typeof(Frame), typeof(Shared.Droid.Renderers.DefaultFrameRenderer))]

namespace Shared.Droid.Renderers
{
    public class DefaultFrameRenderer : FrameRenderer
    {
        public DefaultFrameRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(Xamarin.Forms.Platform.Android.ElementChangedEventArgs<Frame> e)
        {
            base.OnElementChanged(e);
            // An empty StateListAnimator has no state-driven elevation animations, so the fixed
            // elevation set below is not changed when the view's pressed or enabled state changes.
            Control.StateListAnimator = new Android.Animation.StateListAnimator();

            ViewCompat.SetElevation(this, 9.0f);
            ViewCompat.SetElevation(Control, 9.0f);
        }
    }
}
