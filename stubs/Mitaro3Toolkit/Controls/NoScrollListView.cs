// Stands in for the Mitaro3Toolkit library: NoScrollListView, written from the app's calls.
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using Xamarin.Forms;

namespace Mitaro3Toolkit
{
    /// <summary>
    /// A list that does not scroll itself: without a HeightRequest it asks for the height of all
    /// its rows, so it can sit inside a ScrollView.
    /// </summary>
    public class NoScrollListView : ListView
    {
        private INotifyCollectionChanged _beobachteteListe;

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == ItemsSourceProperty.PropertyName)
            {
                if (_beobachteteListe != null)
                {
                    _beobachteteListe.CollectionChanged -= ItemsSource_CollectionChanged;
                }
                _beobachteteListe = ItemsSource as INotifyCollectionChanged;
                if (_beobachteteListe != null)
                {
                    _beobachteteListe.CollectionChanged += ItemsSource_CollectionChanged;
                }
                InvalidateMeasure();
            }
            else if (propertyName == RowHeightProperty.PropertyName)
            {
                InvalidateMeasure();
            }
        }

        private void ItemsSource_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            InvalidateMeasure();
        }

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            SizeRequest sizeRequest = base.OnMeasure(widthConstraint, heightConstraint);
            if (HeightRequest < 0 && RowHeight > 0 && ItemsSource is IEnumerable items)
            {
                double hoehe = items.Cast<object>().Count() * RowHeight;
                sizeRequest = new SizeRequest(new Size(sizeRequest.Request.Width, hoehe), new Size(sizeRequest.Minimum.Width, hoehe));
            }
            return sizeRequest;
        }
    }
}
