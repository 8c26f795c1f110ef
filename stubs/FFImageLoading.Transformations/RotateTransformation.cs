// Stand-in for FFImageLoading.Transformations' RotateTransformation: the rotation as data.
using FFImageLoading.Work;

namespace FFImageLoading.Transformations
{
    public class RotateTransformation : ITransformation
    {
        public double Degrees { get; set; }
    }
}
