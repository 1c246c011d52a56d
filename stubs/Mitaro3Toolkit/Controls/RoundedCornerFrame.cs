// Stands in for the Mitaro3Toolkit library: RoundedCornerFrame, written from the app's calls.
using Xamarin.Forms;

namespace Mitaro3Toolkit
{
    /// <summary>
    /// A Frame with rounded corners (the admin badge of a chat participant).
    /// </summary>
    public class RoundedCornerFrame : Frame
    {
    }
}
