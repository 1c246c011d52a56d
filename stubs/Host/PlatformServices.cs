// Stands in for the Xamarin.Forms Android platform services that Forms.Init installs (AndroidPlatformServices,
// the animation ticker, the device info of the screen, the app's isolated storage): Device.PlatformServices here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace One.Host
{
    /// <summary>
    /// Device.PlatformServices of the host: main-thread dispatch and timers on the host's main thread, Android's
    /// named font sizes, the app data folder as the app's storage. It reports the Android platform.
    /// </summary>
    sealed class HostPlatformServices : IPlatformServices
    {
        static readonly HttpClient s_httpClient = new HttpClient();

        readonly MainThread _mainThread;
        readonly string _appDataFolder;
        readonly System.Action<Uri> _openUri;
        readonly System.Action _quit;
        readonly HashSet<Timer> _timers = new HashSet<Timer>();

        public HostPlatformServices(MainThread mainThread, string appDataFolder, System.Action<Uri> openUri, System.Action quit)
        {
            _mainThread = mainThread;
            _appDataFolder = appDataFolder;
            _openUri = openUri;
            _quit = quit;
        }

        public bool IsInvokeRequired => !_mainThread.IsCurrent;

        /// <summary>
        /// Always Light in this stub, while Android reports Dark when the system's night mode is
        /// on.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(System.Action action)
        {
            _mainThread.Post(action);
        }

        public Ticker CreateTicker()
        {
            return new HostTicker(_mainThread);
        }

        public Assembly[] GetAssemblies()
        {
            return AppDomain.CurrentDomain.GetAssemblies();
        }

        public string GetHash(string input)
        {
            return GetMD5Hash(input);
        }

        public string GetMD5Hash(string input)
        {
            byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes(input));
            return string.Concat(hash.Select(b => b.ToString("x2")));
        }

        /// <summary>Android's sizes in dp: inputs default larger than labels and buttons.</summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Default:
                    if (typeof(Entry).IsAssignableFrom(targetElementType) || typeof(Editor).IsAssignableFrom(targetElementType)
                        || typeof(SearchBar).IsAssignableFrom(targetElementType) || typeof(Picker).IsAssignableFrom(targetElementType)
                        || typeof(DatePicker).IsAssignableFrom(targetElementType) || typeof(TimePicker).IsAssignableFrom(targetElementType))
                    {
                        return 18;
                    }
                    return 14;
                case NamedSize.Micro:
                    return 10;
                case NamedSize.Small:
                    return 14;
                case NamedSize.Medium:
                    return 17;
                case NamedSize.Large:
                    return 22;
                case NamedSize.Body:
                    return 16;
                case NamedSize.Caption:
                    return 12;
                case NamedSize.Header:
                    return 96;
                case NamedSize.Subtitle:
                    return 16;
                case NamedSize.Title:
                    return 24;
                default:
                    throw new ArgumentOutOfRangeException(nameof(size));
            }
        }

        public Color GetNamedColor(string name)
        {
            // Every name gives Color.Default here; on Android, the names the platform knows give
            // its matching colors.
            return Color.Default;
        }

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            HttpResponseMessage response = await s_httpClient.GetAsync(uri, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }
            return await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        }

        public IIsolatedStorageFile GetUserStoreForApplication()
        {
            return new HostIsolatedStorageFile(_appDataFolder);
        }

        public void OpenUriAction(Uri uri)
        {
            _openUri(uri);
        }

        public void QuitApplication()
        {
            _quit();
        }

        /// <summary>Nothing is drawn, so a view has no native size; layouts measure it as empty.</summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            return new SizeRequest(Size.Zero);
        }

        /// <summary>Runs the callback on the main thread after each interval for as long as it returns true.</summary>
        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => _mainThread.Post(() =>
            {
                bool again = false;
                try
                {
                    again = callback();
                }
                finally
                {
                    if (again)
                    {
                        timer.Change(interval, Timeout.InfiniteTimeSpan);
                    }
                    else
                    {
                        lock (_timers)
                        {
                            _timers.Remove(timer);
                        }
                        timer.Dispose();
                    }
                }
            }), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            // Kept referenced until it ends, so the collector does not stop a running timer.
            lock (_timers)
            {
                _timers.Add(timer);
            }
            timer.Change(interval, Timeout.InfiniteTimeSpan);
        }

        public void StopTimers()
        {
            lock (_timers)
            {
                foreach (Timer timer in _timers)
                {
                    timer.Dispose();
                }
                _timers.Clear();
            }
        }
    }

    /// <summary>
    /// The animation clock: while animations run, a frame signal every 16 ms on the main thread.
    /// </summary>
    sealed class HostTicker : Ticker
    {
        readonly MainThread _mainThread;
        Timer _timer;
        int _framePending;

        public HostTicker(MainThread mainThread)
        {
            _mainThread = mainThread;
        }

        protected override void EnableTimer()
        {
            _timer?.Dispose();
            // A fixed 16 ms thread timer, while Android's ticker follows the display's own frames
            // through an animator.
            _timer = new Timer(_ =>
            {
                // One frame at a time; a busy main thread skips frames instead of queueing them.
                if (Interlocked.Exchange(ref _framePending, 1) == 0)
                {
                    _mainThread.Post(() =>
                    {
                        Interlocked.Exchange(ref _framePending, 0);
                        SendSignals();
                    });
                }
            }, null, 16, 16);
        }

        protected override void DisableTimer()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    /// <summary>A phone screen of 360 x 640 dp at density 3, held upright.</summary>
    sealed class HostDeviceInfo : DeviceInfo
    {
        readonly Size _scaledScreenSize;
        readonly double _scalingFactor;

        public HostDeviceInfo(Size scaledScreenSize, double scalingFactor)
        {
            _scaledScreenSize = scaledScreenSize;
            _scalingFactor = scalingFactor;
            // Set once and never changed here; on Android, rotating the device updates the
            // orientation.
            CurrentOrientation = DeviceOrientation.Portrait;
        }

        public override Size PixelScreenSize => new Size(_scaledScreenSize.Width * _scalingFactor, _scaledScreenSize.Height * _scalingFactor);

        public override Size ScaledScreenSize => _scaledScreenSize;

        public override double ScalingFactor => _scalingFactor;
    }

    /// <summary>The app's private storage: files below the app data folder.</summary>
    sealed class HostIsolatedStorageFile : IIsolatedStorageFile
    {
        readonly string _root;

        public HostIsolatedStorageFile(string root)
        {
            _root = root;
        }

        string Full(string path)
        {
            return Path.Combine(_root, path);
        }

        public Task CreateDirectoryAsync(string path)
        {
            Directory.CreateDirectory(Full(path));
            return Task.CompletedTask;
        }

        public Task<bool> GetDirectoryExistsAsync(string path)
        {
            return Task.FromResult(Directory.Exists(Full(path)));
        }

        public Task<bool> GetFileExistsAsync(string path)
        {
            return Task.FromResult(File.Exists(Full(path)));
        }

        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path)
        {
            return Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));
        }

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access)
        {
            return Task.FromResult<Stream>(new FileStream(Full(path), mode, access));
        }

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share)
        {
            return Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
        }
    }
}
