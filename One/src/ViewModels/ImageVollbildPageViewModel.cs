/*
 * Shows a single image full screen. OnNavigatingTo reads the image path from PARAM_IMAGEPATH and
 * evicts that path from FFImageLoading's memory cache. LoadImage then finds a local "voll_" copy
 * in the public or private documents folder, downloading it if neither has one. LocalImagePath is
 * the property that holds the result.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Mitaro3Toolkit;
using FFImageLoading.Cache;
using Prism.Commands;
using Prism.Mvvm;
using Xamarin.Forms;
using Prism.Navigation;
using FFImageLoading;

namespace One.ViewModels
{
    public class ImageVollbildPageViewModel : BindableBase, INavigationAware
    {
        /// <summary>
        /// Kept as the MitaroLogger itself rather than its getLogger() result; the cast throws if
        /// another ILoggerFacade is injected.
        /// </summary>
        private readonly MitaroLogger _mitaroLogger;
        private INavigationService _navigationService;
        private HtmlWebViewSource _htmlContent;
        /// <summary>
        /// Navigation parameter key whose string value is the path of the image to show.
        /// </summary>
        public const string PARAM_IMAGEPATH = "PARAM_IMAGEPATH";
        private string _imagePath;
        private IChatRestful _chatRestful;
        private bool _isBusy;
        private string _localImagePath;
        private DelegateCommand _onBackClickedCommand;

        public HtmlWebViewSource HtmlContent
        {
            get { return _htmlContent; }
            set
            {
                if (Equals(_htmlContent, value))
                {
                    return;
                }

                SetProperty(ref _htmlContent, value);
            }
        }

        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                if (_isBusy == value)
                {
                    return;
                }

                SetProperty(ref _isBusy, value);
            }
        }

        public string LocalImagePath
        {
            get { return _localImagePath; }
            set
            {
                if (string.Equals(_localImagePath, value, StringComparison.Ordinal))
                {
                    return;
                }

                SetProperty(ref _localImagePath, value);
            }
        }

        public DelegateCommand OnBackClickedCommand
        {
            get => _onBackClickedCommand;
            set
            {
                if (Equals(_onBackClickedCommand, value))
                {
                    return;
                }

                SetProperty(ref _onBackClickedCommand, value);
            }
        }

        public ImageVollbildPageViewModel(Prism.Logging.ILoggerFacade mitaroLogger, INavigationService navigationService, IChatRestful chatRestful)
        {
            _mitaroLogger = (MitaroLogger)mitaroLogger;
            _navigationService = navigationService;
            _chatRestful = chatRestful;
            OnBackClickedCommand = new DelegateCommand(OnBackClicked);
            IsBusy = true;
        }

        /// <summary>
        /// The local name is "voll_" plus the last segment of the path; for example,
        /// "folder/abc.jpg" gives "voll_abc.jpg", looked up in both document folders.
        /// </summary>
        private async Task LoadImage()
        {
            var vollbildName = "voll_" + Path.GetFileName(_imagePath);
            var publicPath = Path.Combine(CommonUtils.getPublicDocumentsPath(), vollbildName);
            var privatePath = Path.Combine(CommonUtils.getDocumentsPath(), vollbildName);
            if (!CommonUtils.FileExists(publicPath) && !CommonUtils.FileExists(privatePath))
            {
                // The download is awaited, so the existence checks below see any file it wrote.
                await _chatRestful.downloadImageVollbild(_imagePath, true);
            }
            // Points at the public folder, unless the file exists only in the private one.
            LocalImagePath = !CommonUtils.FileExists(publicPath) && CommonUtils.FileExists(privatePath) ? privatePath : publicPath;
        }

        public void OnNavigatedFrom(INavigationParameters parameters)
        {
        }

        public void OnNavigatedTo(INavigationParameters parameters)
        {
        }

        /// <summary>
        /// async void and not awaited by OnNavigatingTo, so navigation continues while the cache
        /// entry is evicted and the image is resolved.
        /// </summary>
        private async void InvalidateCacheAsync()
        {
            await ImageService.Instance.InvalidateCacheEntryAsync(_imagePath, CacheType.Memory, true);
            // Until LoadImage finishes, LocalImagePath holds the source path itself.
            LocalImagePath = _imagePath;
            await LoadImage();
        }

        public void OnNavigatingTo(INavigationParameters parameters)
        {

            // Null parameters or a missing key leave _imagePath unset and load nothing.
            if (parameters != null && parameters.ContainsKey(PARAM_IMAGEPATH))
            {
                _imagePath = (string)parameters[PARAM_IMAGEPATH];
                InvalidateCacheAsync();
            }
        }

        private void OnBackClicked()
        {
            // Back navigation runs on the main thread; failures are logged, not shown.
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    await _navigationService.GoBackAsync(null, false, false);
                }
                catch (Exception ex)
                {
                    _mitaroLogger.Error(ex.Message, ex);
                }
            });
        }
    }
}
