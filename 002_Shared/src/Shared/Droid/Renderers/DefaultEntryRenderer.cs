/*
 * Replaces the renderer for every Entry. The native text field gets a transparent background and
 * no padding, and the caret moves to the end of the text when the field gains focus or is tapped
 * while already focused.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Views;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(Entry), typeof(Shared.Droid.Renderers.DefaultEntryRenderer))]

namespace Shared.Droid.Renderers
{
    public class DefaultEntryRenderer : EntryRenderer
    {
        public DefaultEntryRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);
            if (Control != null)
            {
                Control.FocusChange += Control_FocusChange;
                Control.Click += Control_Click;
                Control.Background = new ColorDrawable(Android.Graphics.Color.Transparent);
                Control.SetPadding(0, 0, 0, 0);
            }
        }

        /// <summary>
        /// A tap on a field that already has focus raises no FocusChange, so the click handler
        /// repeats the move. Text.Length puts the caret after the last character.
        /// </summary>
        private void Control_Click(object sender, EventArgs e)
        {
            if (Control.HasFocus)
            {
                Control.SetSelection(Control.Text.Length);
            }
        }

        private void Control_FocusChange(object sender, Android.Views.View.FocusChangeEventArgs e)
        {
            if (e.HasFocus)
            {
                Control.SetSelection(Control.Text.Length);
            }
        }
    }
}
