// Stands in for FFImageLoading.Work.ITransformation; the app keeps transformations in a
// List<FFImageLoading.Work.ITransformation> for CachedImage.Transformations.
namespace FFImageLoading.Work
{
    /// <summary>
    /// Marks a change applied to a loaded picture (the app uses only the circle crop).
    /// </summary>
    public interface ITransformation
    {
    }
}
