// Stands in for the Mitaro3Toolkit library: CarouselIndicators, the page dots under a carousel,
// written from the app's calls.
using System.Collections;
using System.Collections.Specialized;
using Xamarin.Forms;

namespace Mitaro3Toolkit
{
    /// <summary>
    /// One image per item of ItemsSource: SelectedIndicator at Position, UnselectedIndicator elsewhere.
    /// </summary>
    public class CarouselIndicators : StackLayout
    {
        public static readonly BindableProperty IndicatorHeightProperty = BindableProperty.Create(nameof(IndicatorHeight), typeof(double), typeof(CarouselIndicators), 10.0, propertyChanged: Neu);

        public static readonly BindableProperty IndicatorWidthProperty = BindableProperty.Create(nameof(IndicatorWidth), typeof(double), typeof(CarouselIndicators), 10.0, propertyChanged: Neu);

        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(CarouselIndicators), null, propertyChanged: ItemsSourceGeaendert);

        public static readonly BindableProperty PositionProperty = BindableProperty.Create(nameof(Position), typeof(int), typeof(CarouselIndicators), 0, BindingMode.TwoWay, propertyChanged: Neu);

        public static readonly BindableProperty SelectedIndicatorProperty = BindableProperty.Create(nameof(SelectedIndicator), typeof(string), typeof(CarouselIndicators), null, propertyChanged: Neu);

        public static readonly BindableProperty UnselectedIndicatorProperty = BindableProperty.Create(nameof(UnselectedIndicator), typeof(string), typeof(CarouselIndicators), null, propertyChanged: Neu);

        public double IndicatorHeight
        {
            get { return (double)GetValue(IndicatorHeightProperty); }
            set { SetValue(IndicatorHeightProperty, value); }
        }

        public double IndicatorWidth
        {
            get { return (double)GetValue(IndicatorWidthProperty); }
            set { SetValue(IndicatorWidthProperty, value); }
        }

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public int Position
        {
            get { return (int)GetValue(PositionProperty); }
            set { SetValue(PositionProperty, value); }
        }

        public string SelectedIndicator
        {
            get { return (string)GetValue(SelectedIndicatorProperty); }
            set { SetValue(SelectedIndicatorProperty, value); }
        }

        public string UnselectedIndicator
        {
            get { return (string)GetValue(UnselectedIndicatorProperty); }
            set { SetValue(UnselectedIndicatorProperty, value); }
        }

        public CarouselIndicators()
        {
            Orientation = StackOrientation.Horizontal;
            HorizontalOptions = LayoutOptions.Center;
        }

        private static void ItemsSourceGeaendert(BindableObject bindable, object oldValue, object newValue)
        {
            CarouselIndicators indicators = (CarouselIndicators)bindable;
            if (oldValue is INotifyCollectionChanged alteListe)
            {
                alteListe.CollectionChanged -= indicators.ItemsSource_CollectionChanged;
            }
            if (newValue is INotifyCollectionChanged neueListe)
            {
                neueListe.CollectionChanged += indicators.ItemsSource_CollectionChanged;
            }
            indicators.Aufbauen();
        }

        private static void Neu(BindableObject bindable, object oldValue, object newValue)
        {
            ((CarouselIndicators)bindable).Aufbauen();
        }

        private void ItemsSource_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Aufbauen();
        }

        private void Aufbauen()
        {
            Children.Clear();
            if (ItemsSource == null)
            {
                return;
            }
            int index = 0;
            foreach (object item in ItemsSource)
            {
                Children.Add(new Image
                {
                    Source = index == Position ? SelectedIndicator : UnselectedIndicator,
                    HeightRequest = IndicatorHeight,
                    WidthRequest = IndicatorWidth
                });
                index++;
            }
        }
    }
}
