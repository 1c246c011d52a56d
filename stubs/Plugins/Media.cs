// Stands in for Plugin.Media (CrossMedia) and Plugin.Media.Abstractions (MediaFile,
// StoreCameraMediaOptions); the app calls CrossMedia.Current.Initialize(), IsCameraAvailable,
// IsTakePhotoSupported, IsPickPhotoSupported, PickPhotoAsync() and TakePhotoAsync(new
// StoreCameraMediaOptions { SaveToAlbum, Directory, Name }), and reads MediaFile.Path.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Plugin.Media
{
    public static class CrossMedia
    {
        public static MediaImplementation Current { get; } = new MediaImplementation();
    }

    /// <summary>
    /// Camera and gallery of this machine. The "user" takes or picks the picture at NextImagePath;
    /// unset, that is a small JPEG this class writes into the temp folder.
    /// </summary>
    public class MediaImplementation
    {
        /// <summary>
        /// The picture the next take or pick yields; null means the built-in JPEG.
        /// </summary>
        public string NextImagePath { get; set; }

        /// <summary>
        /// When true, the user backs out of the camera or the gallery and the call yields null.
        /// </summary>
        public bool UserCancels { get; set; }

        public bool IsCameraAvailable { get; set; } = true;

        public bool IsTakePhotoSupported
        {
            get { return true; }
        }

        public bool IsPickPhotoSupported
        {
            get { return true; }
        }

        public Task<bool> Initialize()
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Yields the picked picture where it lies.
        /// </summary>
        public Task<MediaFile> PickPhotoAsync()
        {
            if (UserCancels)
            {
                return Task.FromResult<MediaFile>(null);
            }
            return Task.FromResult(new MediaFile(SourceImage()));
        }

        /// <summary>
        /// Stores the taken picture as Name in the folder Directory of the app's pictures folder
        /// (a number is added when the name is taken) and yields that file.
        /// </summary>
        public async Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options)
        {
            if (!IsCameraAvailable)
            {
                throw new NotSupportedException("No camera available.");
            }
            if (UserCancels)
            {
                return null;
            }

            var folder = Path.Combine(AppDataFolder(), "Pictures", options?.Directory ?? "");
            Directory.CreateDirectory(folder);
            var name = string.IsNullOrEmpty(options?.Name) ? "IMG_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".jpg" : options.Name;
            var path = Path.Combine(folder, name);
            for (int i = 1; File.Exists(path); i++)
            {
                path = Path.Combine(folder, Path.GetFileNameWithoutExtension(name) + "_" + i + Path.GetExtension(name));
            }

            using (var source = File.OpenRead(SourceImage()))
            using (var target = File.Create(path))
            {
                await source.CopyToAsync(target);
            }
            return new MediaFile(path);
        }

        private string SourceImage()
        {
            var path = NextImagePath;
            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(Path.GetTempPath(), "One.Media", "photo.jpg");
                if (!File.Exists(path))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllBytes(path, GrayJpeg());
                }
            }
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Image not found.", path);
            }
            return path;
        }

        /// <summary>
        /// The folder named by ONE_APPDATA, else "One" in the user's local application data.
        /// </summary>
        private static string AppDataFolder()
        {
            var folder = Environment.GetEnvironmentVariable("ONE_APPDATA");
            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "One");
            }
            return folder;
        }

        /// <summary>
        /// A baseline JPEG of 8x8 grey pixels: unit quantisation, one-code Huffman tables, and a
        /// scan of one block whose DC difference and AC part are both zero.
        /// </summary>
        private static byte[] GrayJpeg()
        {
            var jpeg = new List<byte> { 0xFF, 0xD8 };
            jpeg.AddRange(new byte[] { 0xFF, 0xE0, 0x00, 0x10, 0x4A, 0x46, 0x49, 0x46, 0x00, 0x01, 0x01, 0x00, 0x00, 0x01, 0x00, 0x01, 0x00, 0x00 });
            jpeg.AddRange(new byte[] { 0xFF, 0xDB, 0x00, 0x43, 0x00 });
            for (int i = 0; i < 64; i++)
            {
                jpeg.Add(0x01);
            }
            jpeg.AddRange(new byte[] { 0xFF, 0xC0, 0x00, 0x0B, 0x08, 0x00, 0x08, 0x00, 0x08, 0x01, 0x01, 0x11, 0x00 });
            foreach (byte tableClass in new byte[] { 0x00, 0x10 })
            {
                jpeg.AddRange(new byte[] { 0xFF, 0xC4, 0x00, 0x14, tableClass, 0x01 });
                jpeg.AddRange(new byte[15]);
                jpeg.Add(0x00);
            }
            jpeg.AddRange(new byte[] { 0xFF, 0xDA, 0x00, 0x08, 0x01, 0x01, 0x00, 0x00, 0x3F, 0x00 });
            jpeg.AddRange(new byte[] { 0x3F, 0xFF, 0xD9 });
            return jpeg.ToArray();
        }
    }
}

namespace Plugin.Media.Abstractions
{
    public class StoreCameraMediaOptions
    {
        /// <summary>
        /// Asks for a copy in the public album as well; this machine has none, so the picture is
        /// kept in the app's pictures folder only.
        /// </summary>
        public bool SaveToAlbum { get; set; }

        public string Directory { get; set; }

        public string Name { get; set; }
    }

    public class MediaFile
    {
        public MediaFile(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }
}
