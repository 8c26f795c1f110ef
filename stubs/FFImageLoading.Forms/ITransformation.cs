// Stand-in for FFImageLoading's ITransformation: the element type of an image's transformation list.
namespace FFImageLoading.Work
{
    public interface ITransformation
    {
    }
}
