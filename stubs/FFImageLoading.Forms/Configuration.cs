// Stands in for FFImageLoading.Config.Configuration; the app sets only HttpClient (a client whose
// handler adds the session cookie) and hands it to ImageService.Instance.Initialize.
using System.Net.Http;

namespace FFImageLoading.Config
{
    public class Configuration
    {
        /// <summary>
        /// The client every image download goes through.
        /// </summary>
        public HttpClient HttpClient { get; set; }
    }
}
