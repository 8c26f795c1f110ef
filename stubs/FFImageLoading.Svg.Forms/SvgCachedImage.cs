// Stand-in for FFImageLoading.Svg.Forms' SvgCachedImage: the SVG image view (nothing is drawn).
using FFImageLoading.Forms;

namespace FFImageLoading.Svg.Forms
{
    public class SvgCachedImage : CachedImage
    {
    }
}
