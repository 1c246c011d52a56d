// Stands in for Xamarin.Essentials.VersionTracking; the app reads only
// VersionTracking.IsFirstLaunchEver (to wipe stored accounts on the very first start).
using System;
using System.IO;
using System.Reflection;

namespace Xamarin.Essentials
{
    /// <summary>
    /// Remembers across starts which app versions have run, in a file in the app's data folder:
    /// the folder named by the environment variable ONE_APPDATA, else "One" in the user's local
    /// application data folder.
    /// </summary>
    public static class VersionTracking
    {
        static VersionTracking()
        {
            var folder = Environment.GetEnvironmentVariable("ONE_APPDATA");
            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "One");
            }
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, "versiontracking.txt");

            // The first access of this process decides; the current version is recorded then.
            IsFirstLaunchEver = !File.Exists(file) || File.ReadAllText(file).Trim().Length == 0;
            var version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "0.0.0.0";
            File.AppendAllText(file, version + Environment.NewLine);
        }

        /// <summary>
        /// True when no version of the app had run before this process. A host or test may set
        /// it to play a first start.
        /// </summary>
        public static bool IsFirstLaunchEver { get; set; }
    }
}
