// Stands in for the Mitaro3Toolkit library: CachingListView, written from the app's calls.
using Xamarin.Forms;

namespace Mitaro3Toolkit
{
    /// <summary>
    /// A ListView that recycles its cells (long chat histories).
    /// </summary>
    public class CachingListView : ListView
    {
        public CachingListView() : base(ListViewCachingStrategy.RecycleElement)
        {
        }
    }
}
