/*
 * Searches a view tree depth-first for the first view of type T.
 */
using Android.Views;

namespace One.Droid
{
    internal static class ViewExtensions

    

    {
        public static T FindChildOfType<T>(this ViewGroup parent) where T : View
        {
            if (parent == null)
            {
                return null;
            }

            if (parent.ChildCount == 0)
            {
                return null;
            }

            // Children are checked in index order, and a child group's whole subtree is searched
            // before the next sibling, so the first match in that order is returned; the result is
            // null when there is no match.
            for (int i = 0; i < parent.ChildCount; ++i)
            {
                var child = parent.GetChildAt(i);
                var targetView = child as T;

                if (targetView != null)
                {
                    return targetView;
                }

                if (child is ViewGroup)
                {
                    var descendantTargetView = (child as ViewGroup).FindChildOfType<T>();

                    if (descendantTargetView != null)
                    {
                        return descendantTargetView;
                    }
                }
            }

            return null;
        }
    }
}
