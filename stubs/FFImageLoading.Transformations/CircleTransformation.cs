// Stands in for FFImageLoading.Transformations.CircleTransformation; the app writes
// <fftransformations:CircleTransformation/>, sometimes with BorderHexColor="#FFFFFF" and a
// BorderSize from OnPlatform, and new CircleTransformation() added to CachedImage.Transformations.
using FFImageLoading.Work;

namespace FFImageLoading.Transformations
{
    /// <summary>
    /// Crops the picture to a circle, with an optional border of BorderSize in BorderHexColor.
    /// </summary>
    public class CircleTransformation : ITransformation
    {
        public double BorderSize { get; set; }

        public string BorderHexColor { get; set; }
    }
}
