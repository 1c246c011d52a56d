/*
 * An observable list of IconView items that raises change events on edits.
 */
using System.Collections.ObjectModel;
using Mitaro3Toolkit;

namespace One
{
    public class IconViewCollection : ObservableCollection<IconView>
    {
        public IconViewCollection()
        : base()
        {
        }
    }
}
