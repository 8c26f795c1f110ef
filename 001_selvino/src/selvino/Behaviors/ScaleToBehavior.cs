/*
 * Animates a Button's scale over 100 ms on Pressed and back over 100 ms on Released.
 */
using Xamarin.Forms;

namespace selvino.Behaviors
{
    /// <summary>
    /// Shrinks a button a little while it is pressed.
    /// </summary>
    public class ScaleToBehavior : Behavior<Button>
    {
        protected override void OnAttachedTo(Button button)
        {
            base.OnAttachedTo(button);
            button.Pressed += OnPressed;
            button.Released += OnReleased;
        }

        /// <summary>
        /// Handlers are removed before the base call, so a detached button stops animating and no
        /// longer holds this behaviour through its events.
        /// </summary>
        protected override void OnDetachingFrom(Button button)
        {
            button.Pressed -= OnPressed;
            button.Released -= OnReleased;
            base.OnDetachingFrom(button);
        }

        private void OnPressed(object sender, System.EventArgs e)
        {
            ((Button)sender).ScaleTo(0.9, 100);
        }

        private void OnReleased(object sender, System.EventArgs e)
        {
            ((Button)sender).ScaleTo(1, 100);
        }
    }
}
