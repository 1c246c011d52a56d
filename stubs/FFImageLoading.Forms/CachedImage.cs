// Stands in for FFImageLoading.Forms.CachedImage. The app uses it in XAML (Source bound to a path
// or URL, LoadingPlaceholder, ErrorPlaceholder, Aspect, RetryCount, DownsampleToViewSize,
// Transformations, the Success event) and in C# (new CachedImage { ... }, SourceProperty,
// LoadingPlaceholderProperty, ErrorPlaceholderProperty, Transformations.Add, the static
// FixedOnMeasureBehavior).
using System;
using System.Collections.Generic;
using System.Threading;
using FFImageLoading.Work;
using Xamarin.Forms;

namespace FFImageLoading.Forms
{
    /// <summary>
    /// An Image that loads its Source through ImageService (memory cache, the configured
    /// HttpClient for URLs). IsLoading is true while it loads; Success is raised when the picture
    /// has been loaded.
    /// </summary>
    public class CachedImage : Image
    {
        public static readonly BindableProperty LoadingPlaceholderProperty =
            BindableProperty.Create(nameof(LoadingPlaceholder), typeof(ImageSource), typeof(CachedImage), null);

        public static readonly BindableProperty ErrorPlaceholderProperty =
            BindableProperty.Create(nameof(ErrorPlaceholder), typeof(ImageSource), typeof(CachedImage), null);

        private CancellationTokenSource _loading;

        /// <summary>
        /// When true, an image measures as its requested size, so the layout does not move when
        /// the picture arrives.
        /// </summary>
        public static bool FixedOnMeasureBehavior { get; set; }

        /// <summary>
        /// Shown while Source loads.
        /// </summary>
        [TypeConverter(typeof(ImageSourceConverter))]
        public ImageSource LoadingPlaceholder
        {
            get { return (ImageSource)GetValue(LoadingPlaceholderProperty); }
            set { SetValue(LoadingPlaceholderProperty, value); }
        }

        /// <summary>
        /// Shown when Source cannot be loaded.
        /// </summary>
        [TypeConverter(typeof(ImageSourceConverter))]
        public ImageSource ErrorPlaceholder
        {
            get { return (ImageSource)GetValue(ErrorPlaceholderProperty); }
            set { SetValue(ErrorPlaceholderProperty, value); }
        }

        /// <summary>
        /// How many more times a failed download is tried.
        /// </summary>
        public int RetryCount { get; set; } = 3;

        /// <summary>
        /// Whether the picture is scaled down to the view's size when it is decoded.
        /// </summary>
        public bool DownsampleToViewSize { get; set; }

        public List<ITransformation> Transformations { get; set; } = new List<ITransformation>();

        /// <summary>
        /// Raised once Source has been loaded, on the synchronisation context that set Source.
        /// </summary>
        public event EventHandler Success;

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == SourceProperty.PropertyName)
            {
                Load();
            }
        }

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            if (FixedOnMeasureBehavior)
            {
                return new SizeRequest(new Size(Math.Max(WidthRequest, 0), Math.Max(HeightRequest, 0)));
            }
            return base.OnMeasure(widthConstraint, heightConstraint);
        }

        /// <summary>
        /// Starts loading the current Source; a load still running for an earlier Source is
        /// cancelled and reports nothing.
        /// </summary>
        private async void Load()
        {
            _loading?.Cancel();
            var source = Source;
            var controller = (IImageController)this;
            if (source == null)
            {
                _loading = null;
                controller.SetIsLoading(false);
                return;
            }

            var loading = _loading = new CancellationTokenSource();
            controller.SetIsLoading(true);
            bool loaded;
            try
            {
                await ImageService.Instance.LoadAsync(source, RetryCount, loading.Token);
                loaded = true;
            }
            catch (Exception)
            {
                loaded = false;
            }
            if (loading.IsCancellationRequested)
            {
                return;
            }
            controller.SetIsLoading(false);
            if (loaded)
            {
                Success?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
