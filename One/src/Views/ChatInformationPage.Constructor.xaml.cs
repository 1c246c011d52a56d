/*
 * Constructs the chat information page from its XAML layout, which is compiled at build time.
 */
using Prism.Navigation;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ImageCircle.Forms.Plugin.Abstractions;

using Xamarin.Essentials;

namespace One.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChatInformationPage : ContentPage
    {
        public ChatInformationPage()
        {
            // Named XAML elements stay null until this runs.
            InitializeComponent();
        }
    }
}
