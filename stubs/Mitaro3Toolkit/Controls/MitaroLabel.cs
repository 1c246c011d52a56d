// Stands in for the Mitaro3Toolkit library: MitaroLabel, written from the app's calls.
using Xamarin.Forms;

namespace Mitaro3Toolkit
{
    /// <summary>
    /// The chat bubble label. Its MaxLines (and MaxLinesProperty) are Label's own.
    /// </summary>
    public class MitaroLabel : Label
    {
    }
}
