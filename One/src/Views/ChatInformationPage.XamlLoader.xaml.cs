/*
 * Builds the page from its XAML markup at runtime, then binds the listViewUsers field to the named
 * ListView.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.Xaml.Diagnostics;

namespace One.Views 
{
    public partial class ChatInformationPage : ContentPage
    {
        void __InitComponentRuntime()
        {
            this.LoadFromXaml(typeof(ChatInformationPage));
            // Must follow LoadFromXaml, which creates the elements and registers their names for
            // lookup.
            listViewUsers = this.FindByName<ListView>("listViewUsers");
        }
    }
}
