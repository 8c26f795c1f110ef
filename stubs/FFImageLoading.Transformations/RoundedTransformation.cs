// Stand-in for FFImageLoading.Transformations' RoundedTransformation: the corner radius as data.
using FFImageLoading.Work;

namespace FFImageLoading.Transformations
{
    public class RoundedTransformation : ITransformation
    {
        public double Radius { get; set; }
    }
}
