// Stands in for the Mitaro3Toolkit library: ChatEditor, written from the app's calls.
using Xamarin.Forms;

namespace Mitaro3Toolkit
{
    /// <summary>
    /// The chat input: an Editor that grows with its text.
    /// </summary>
    public class ChatEditor : Editor
    {
        public ChatEditor()
        {
            AutoSize = EditorAutoSizeOption.TextChanges;
        }
    }
}
