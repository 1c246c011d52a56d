/*
 * A ListView behavior that, whenever any row appears, scrolls the list so its last MessageDto is
 * visible, unless the appearing row is that last item.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;

namespace One
{
    public class OneListScrollBehavior : Behavior<ListView>
    {
        protected override void OnAttachedTo(ListView bindable)
        {
            base.OnAttachedTo(bindable);
            bindable.ItemAppearing += OnItemAppearing;
        }

        void OnItemAppearing(object sender, ItemVisibilityEventArgs e)
        {
            ListView view = sender as ListView;
            // Only a non-empty ObservableCollection<MessageDto> source triggers scrolling; other
            // sources or an empty list leave the view alone.
            if (view.ItemsSource is ObservableCollection<MessageDto> items && items.Count != 0)
            {
                var last = items.Last();
                // Rows are compared by messageId, not by reference.
                if ((e.Item as MessageDto).messageId != last.messageId)
                {
                    // Passing false scrolls without animation.
                    view.ScrollTo(last, ScrollToPosition.MakeVisible, false);
                }
            }
        }

        protected override void OnDetachingFrom(ListView bindable)
        {
            base.OnDetachingFrom(bindable);
        }
    }
}
