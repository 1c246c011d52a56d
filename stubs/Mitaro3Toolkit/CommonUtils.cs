// Stands in for the Mitaro3Toolkit library: CommonUtils, its helpers for connectivity, folders, files, dates,
// contacts and device details, written from the app's calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Mitaro3Toolkit.UserContacts;
using Newtonsoft.Json;
using Plugin.Connectivity;
using Xamarin.Forms;

namespace Mitaro3Toolkit
{
    public static class CommonUtils
    {
        private static readonly string[] BILD_ENDUNGEN = { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".heic" };

        /// <summary>
        /// The app only sets it; the helpers here need no locator.
        /// </summary>
        public static IDependencyService DependencyService { get; set; }

        #region Ordner
        /// <summary>
        /// The app data folder: ONE_APPDATA if set, else LocalApplicationData/One.
        /// </summary>
        public static string getAppDataPath()
        {
            string path = Environment.GetEnvironmentVariable("ONE_APPDATA");
            if (string.IsNullOrWhiteSpace(path))
            {
                path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "One");
            }
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// App-private documents (image and file cache).
        /// </summary>
        public static string getDocumentsPath()
        {
            return Directory.CreateDirectory(Path.Combine(getAppDataPath(), "documents")).FullName;
        }

        /// <summary>
        /// Shared documents (full images, files to share).
        /// </summary>
        public static string getPublicDocumentsPath()
        {
            return Directory.CreateDirectory(Path.Combine(getAppDataPath(), "public")).FullName;
        }

        public static void emptyDirectory(string path)
        {
            if (!Directory.Exists(path))
            {
                return;
            }
            foreach (string file in Directory.GetFiles(path))
            {
                File.Delete(file);
            }
            foreach (string directory in Directory.GetDirectories(path))
            {
                Directory.Delete(directory, true);
            }
        }
        #endregion

        #region Dateien
        public static bool FileExists(string path)
        {
            return !string.IsNullOrEmpty(path) && File.Exists(path);
        }

        public static void saveByteArray(byte[] data, string fileName, bool inPublicFolder)
        {
            string folder = inPublicFolder ? getPublicDocumentsPath() : getDocumentsPath();
            File.WriteAllBytes(Path.Combine(folder, fileName), data);
        }

        /// <summary>
        /// Re-encoding needs an imaging library, which is not here: the bytes go out as they are.
        /// </summary>
        public static byte[] compressImage(string filePath)
        {
            return File.ReadAllBytes(filePath);
        }

        /// <summary>
        /// Judged by the extension of the file name or URL (a query string is ignored).
        /// </summary>
        public static bool isImageFile(string srcOrFileName)
        {
            if (string.IsNullOrEmpty(srcOrFileName))
            {
                return false;
            }
            string path = srcOrFileName.Split('?', '#')[0];
            return BILD_ENDUNGEN.Contains(Path.GetExtension(path).ToLowerInvariant());
        }

        /// <summary>
        /// The host has no share sheet: the file to share is shown as a line on the console.
        /// </summary>
        public static void shareAction(string localPath, double[] rect)
        {
            if (FileExists(localPath))
            {
                Console.Out.WriteLine($"[Teilen] {localPath}");
            }
        }

        /// <summary>
        /// The host has no mail app: the composed mail is shown as a line on the console.
        /// </summary>
        public static void sendMail(string[] recipients, string subject, string body, string attachment)
        {
            string an = string.Join("; ", (recipients ?? new string[0]).Where(r => !string.IsNullOrEmpty(r)));
            Console.Out.WriteLine($"[Mail] an: {an} Betreff: {subject} Text: {body} Anhang: {attachment}");
        }
        #endregion

        #region Datum
        /// <summary>
        /// Unix epoch milliseconds to local time.
        /// </summary>
        public static DateTime DateTimeFromMilliseconds(long milliseconds)
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(milliseconds).LocalDateTime;
        }

        /// <summary>
        /// Local (or unspecified) time to Unix epoch milliseconds.
        /// </summary>
        public static long MillisecondsFromDateTime(this DateTime value)
        {
            return new DateTimeOffset(value.ToUniversalTime()).ToUnixTimeMilliseconds();
        }
        #endregion

        #region Verbindung
        public static bool isInternetAvailable()
        {
            return CrossConnectivity.Current.IsConnected;
        }
        #endregion

        #region Oberflaeche
        /// <summary>
        /// The child placed at row and column, or null.
        /// </summary>
        public static View GetViewFromGrid(IEnumerable<View> children, int row, int column)
        {
            return children.FirstOrDefault(v => Grid.GetRow(v) == row && Grid.GetColumn(v) == column);
        }

        public static void clearCollection<T>(ObservableCollection<T> collection)
        {
            collection?.Clear();
        }
        #endregion

        #region Kontakte
        /// <summary>
        /// The address book of this host is contacts.json (a JSON array of MobileUserContact) in the
        /// app data folder; without that file the address book is empty.
        /// </summary>
        public static Task<ObservableCollection<MobileUserContact>> GetAllContactsAsync()
        {
            return Task.Run(() =>
            {
                string path = Path.Combine(getAppDataPath(), "contacts.json");
                List<MobileUserContact> contacts = File.Exists(path)
                    ? JsonConvert.DeserializeObject<List<MobileUserContact>>(File.ReadAllText(path))
                    : null;
                return new ObservableCollection<MobileUserContact>(contacts ?? new List<MobileUserContact>());
            });
        }
        #endregion

        #region Geraet
        private static Version AppVersion
        {
            get
            {
                Assembly assembly = Application.Current?.GetType().Assembly ?? Assembly.GetEntryAssembly();
                return assembly?.GetName().Version ?? new Version(1, 0, 0, 0);
            }
        }

        public static string getAppVersionName()
        {
            return AppVersion.ToString(3);
        }

        public static string getAppVersionCode()
        {
            return Math.Max(AppVersion.Revision, 0).ToString();
        }

        public static string getOSVersion()
        {
            return RuntimeInformation.OSDescription;
        }

        public static string getDeviceModel()
        {
            return Environment.MachineName;
        }

        public static string getFreeMemory()
        {
            return InMB(Math.Max(0, GC.GetGCMemoryInfo().HeapSizeBytes - GC.GetTotalMemory(false)));
        }

        public static string getTotalMemory()
        {
            return InMB(GC.GetGCMemoryInfo().HeapSizeBytes);
        }

        public static string getMaxMemory()
        {
            return InMB(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes);
        }

        public static int getAvailableProcessors()
        {
            return Environment.ProcessorCount;
        }

        private static string InMB(long bytes)
        {
            return (bytes / (1024.0 * 1024.0)).ToString("0.0") + " MB";
        }
        #endregion
    }
}
