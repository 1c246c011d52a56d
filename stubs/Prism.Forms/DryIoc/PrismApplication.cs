// Stands in for Prism.DryIoc.PrismApplication (Prism.DryIoc.Forms), written from the app's calls.
namespace Prism.DryIoc
{
    /// <summary>
    /// The app's base class; the container is the small one of this stand-in.
    /// </summary>
    public abstract class PrismApplication : PrismApplicationBase
    {
        protected PrismApplication(IPlatformInitializer initializer = null) : base(initializer)
        {
        }
    }
}
