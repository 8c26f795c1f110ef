// Stand-in for Mono.Android's Android.Graphics and Android.Graphics.Drawables: colours and drawables that keep their values and draw nothing.
namespace Android.Graphics
{
    public struct Color
    {
        private readonly int argb;

        public Color(int argb)
        {
            this.argb = argb;
        }

        public Color(int r, int g, int b, int a)
        {
            argb = (a & 0xff) << 24 | (r & 0xff) << 16 | (g & 0xff) << 8 | (b & 0xff);
        }

        public static Color Transparent => new Color(0);

        public byte A => (byte)(argb >> 24);

        public byte R => (byte)(argb >> 16);

        public byte G => (byte)(argb >> 8);

        public byte B => (byte)argb;

        public static explicit operator int(Color color)
        {
            return color.argb;
        }
    }

    public class Typeface : Java.Lang.Object
    {
    }

    public class Paint : Java.Lang.Object
    {
        public Color Color { get; set; }

        public Typeface SetTypeface(Typeface typeface)
        {
            return typeface;
        }
    }

    public class PorterDuff : Java.Lang.Object
    {
        public sealed class Mode : Java.Lang.Object
        {
            private Mode()
            {
            }

            public static Mode SrcIn { get; } = new Mode();
        }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
        public Color? ColorFilter { get; private set; }

        /// <summary>
        /// The mode argument is ignored here: only the colour is kept, and nothing is tinted.
        /// </summary>
        public void SetColorFilter(Color color, PorterDuff.Mode mode)
        {
            ColorFilter = color;
        }
    }

    public class ColorDrawable : Drawable
    {
        public ColorDrawable(Color color)
        {
            Color = color;
        }

        public Color Color { get; }
    }

    public class GradientDrawable : Drawable
    {
        public int Color { get; private set; }

        public void SetColor(int argb)
        {
            Color = argb;
        }
    }
}
