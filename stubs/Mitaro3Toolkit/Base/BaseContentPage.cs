// Stands in for the Mitaro3Toolkit library: BaseContentPage, the base of the app's dashboard page,
// written from the app's calls.
using Xamarin.Forms;

namespace Mitaro3Toolkit.Base
{
    public class BaseContentPage : ContentPage
    {
    }
}
