using Mitaro3Toolkit.Extensions.Base;
using One.ViewModels;
using Prism.Navigation;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace One.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    [XamlFilePath("Views\\ChatsPhonePage.xaml")]
    public partial class ChatsPhonePage : ContentPage
    {

    }
}
