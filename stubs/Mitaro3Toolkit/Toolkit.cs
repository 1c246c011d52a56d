// Stands in for the Mitaro3Toolkit library: its one-time initialisation, written from the app's calls.
namespace Mitaro3Toolkit
{
    public static class Toolkit
    {
        /// <summary>
        /// Makes the locator usable and the toolkit's own services (logger, message bar) resolvable.
        /// They are registered with Xamarin.Forms' DependencyService, so a registration in the
        /// container takes precedence. IOneAuthentication is app-compiled; the app registers it.
        /// </summary>
        public static void Init()
        {
            if (DependencyServiceManager.DependencyService == null)
            {
                DependencyServiceManager.DependencyService = new DependencyServiceWrapper();
            }
            Xamarin.Forms.DependencyService.Register<IMitaroLogger, MitaroLogger>();
            Xamarin.Forms.DependencyService.Register<IMessageBar, MessageBar>();
        }
    }
}
