// Stands in for the two services the Xamarin.Forms Android platform registers in DependencyService at Forms.Init:
// the system resources (Device.Styles) and the deserializer that keeps Application.Properties in a file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Xml;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace One.Host
{
    /// <summary>
    /// The platform's text styles behind Device.Styles (TitleStyle, BodyStyle, ...), as Android's text sizes.
    /// </summary>
    public sealed class HostSystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources()
        {
            var resources = new ResourceDictionary();
            resources[Device.Styles.TitleStyleKey] = LabelStyle(24);
            resources[Device.Styles.SubtitleStyleKey] = LabelStyle(16);
            resources[Device.Styles.BodyStyleKey] = LabelStyle(16);
            resources[Device.Styles.CaptionStyleKey] = LabelStyle(12);
            resources[Device.Styles.ListItemTextStyleKey] = LabelStyle(16);
            resources[Device.Styles.ListItemDetailTextStyleKey] = LabelStyle(14);
            return resources;
        }

        static Style LabelStyle(double fontSize)
        {
            var style = new Style(typeof(Label));
            style.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = fontSize });
            return style;
        }
    }

    /// <summary>
    /// Keeps Application.Properties in the file PropertyStore.forms in the app data folder, so they outlive the
    /// program as they outlive the app on a phone. Application reads them once and writes them on
    /// SavePropertiesAsync and on sleep.
    /// </summary>
    public sealed class HostDeserializer : IDeserializer
    {
        const string PropertyStoreFile = "PropertyStore.forms";

        static readonly object s_fileLock = new object();

        public static string AppDataFolder { get; set; }

        static string FilePath => Path.Combine(AppDataFolder, PropertyStoreFile);

        /// <summary>
        /// Done at once: Application blocks on this task the first time the app reads Properties, on the main
        /// thread, so it must not wait for the main thread.
        /// </summary>
        public Task<IDictionary<string, object>> DeserializePropertiesAsync()
        {
            lock (s_fileLock)
            {
                if (!File.Exists(FilePath))
                {
                    return Task.FromResult<IDictionary<string, object>>(null);
                }
                try
                {
                    using (FileStream stream = File.OpenRead(FilePath))
                    using (XmlDictionaryReader reader = XmlDictionaryReader.CreateBinaryReader(stream, XmlDictionaryReaderQuotas.Max))
                    {
                        var serializer = new DataContractSerializer(typeof(Dictionary<string, object>));
                        return Task.FromResult<IDictionary<string, object>>((Dictionary<string, object>)serializer.ReadObject(reader));
                    }
                }
                catch (Exception ex)
                {
                    // A damaged file is read as empty, as on Android.
                    Console.Error.WriteLine("Could not read " + FilePath + ": " + ex.Message);
                    return Task.FromResult<IDictionary<string, object>>(null);
                }
            }
        }

        public Task SerializePropertiesAsync(IDictionary<string, object> properties)
        {
            var copy = new Dictionary<string, object>(properties);
            lock (s_fileLock)
            {
                Directory.CreateDirectory(AppDataFolder);
                string temporary = FilePath + ".tmp";
                using (FileStream stream = File.Create(temporary))
                using (XmlDictionaryWriter writer = XmlDictionaryWriter.CreateBinaryWriter(stream))
                {
                    var serializer = new DataContractSerializer(typeof(Dictionary<string, object>));
                    serializer.WriteObject(writer, copy);
                }
                File.Move(temporary, FilePath, true);
            }
            return Task.CompletedTask;
        }
    }
}
