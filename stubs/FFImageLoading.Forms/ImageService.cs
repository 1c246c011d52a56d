// Stands in for FFImageLoading.ImageService; the app calls ImageService.Instance.Initialize(new
// Configuration { HttpClient = ... }) and ImageService.Instance.InvalidateCacheEntryAsync(path,
// CacheType.Memory, true). CachedImage loads its pictures through it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using FFImageLoading.Cache;
using FFImageLoading.Config;
using Xamarin.Forms;

namespace FFImageLoading
{
    /// <summary>
    /// Loads picture bytes from a file or a URL and keeps them in a memory cache keyed by the
    /// file path or the URL, so a second view of the same source does not load it again.
    /// </summary>
    public class ImageService
    {
        private static readonly Lazy<ImageService> _instance = new Lazy<ImageService>(() => new ImageService());
        private readonly Dictionary<string, byte[]> _memoryCache = new Dictionary<string, byte[]>();
        private readonly object _lock = new object();
        private Configuration _config = new Configuration();

        public static ImageService Instance
        {
            get { return _instance.Value; }
        }

        /// <summary>
        /// Replaces the configuration; later downloads use its HttpClient. Cached pictures stay.
        /// </summary>
        public void Initialize(Configuration configuration)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }
            lock (_lock)
            {
                _config = configuration;
            }
        }

        /// <summary>
        /// Drops the cached picture of the key. With removeSimilar every entry whose key starts
        /// with the given one goes too.
        /// </summary>
        public Task InvalidateCacheEntryAsync(string key, CacheType cacheType, bool removeSimilar = false)
        {
            if (key != null)
            {
                lock (_lock)
                {
                    var keys = _memoryCache.Keys
                        .Where(k => k == key || (removeSimilar && k.StartsWith(key, StringComparison.Ordinal)))
                        .ToList();
                    foreach (var k in keys)
                    {
                        _memoryCache.Remove(k);
                    }
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns the bytes of the source: from the memory cache, else from the file, else by
        /// download (tried retryCount more times on failure). Throws when the source cannot be
        /// loaded.
        /// </summary>
        internal async Task<byte[]> LoadAsync(ImageSource source, int retryCount, CancellationToken token)
        {
            string key = KeyOf(source);
            if (key == null)
            {
                throw new NotSupportedException("Unsupported image source: " + source);
            }
            lock (_lock)
            {
                if (_memoryCache.TryGetValue(key, out var cached))
                {
                    return cached;
                }
            }

            byte[] data;
            if (source is UriImageSource uriSource)
            {
                data = await DownloadAsync(uriSource.Uri, retryCount, token).ConfigureAwait(false);
            }
            else
            {
                data = await File.ReadAllBytesAsync(ResolveFile(key), token).ConfigureAwait(false);
            }

            lock (_lock)
            {
                _memoryCache[key] = data;
            }
            return data;
        }

        private static string KeyOf(ImageSource source)
        {
            if (source is UriImageSource uriSource && uriSource.Uri != null)
            {
                return uriSource.Uri.ToString();
            }
            if (source is FileImageSource fileSource && !string.IsNullOrEmpty(fileSource.File))
            {
                return fileSource.File;
            }
            return null;
        }

        /// <summary>
        /// A bare name is a file bundled with the app, looked up beside the program.
        /// </summary>
        private static string ResolveFile(string file)
        {
            return Path.IsPathRooted(file) ? file : Path.Combine(AppContext.BaseDirectory, file);
        }

        private async Task<byte[]> DownloadAsync(Uri uri, int retryCount, CancellationToken token)
        {
            HttpClient client;
            lock (_lock)
            {
                client = _config.HttpClient ?? (_config.HttpClient = new HttpClient());
            }
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using (var response = await client.GetAsync(uri, token).ConfigureAwait(false))
                    {
                        response.EnsureSuccessStatusCode();
                        return await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                    }
                }
                catch (Exception) when (attempt < retryCount && !token.IsCancellationRequested)
                {
                    // A short pause before the next try, as a flaky network needs.
                    await Task.Delay(250, token).ConfigureAwait(false);
                }
            }
        }
    }
}
