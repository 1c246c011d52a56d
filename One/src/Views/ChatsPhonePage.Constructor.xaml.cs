/*
 * Builds the phone chats page from its XAML, compiled ahead of time.
 */
using One.Helpers;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace One.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ChatsPhonePage : ContentPage
	{
		public ChatsPhonePage()
		{
			// Creates the XAML-defined controls; named elements are unset until this runs.
			InitializeComponent();
		}
	}
}
