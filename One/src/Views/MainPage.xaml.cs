/*
 * Code-behind that makes its entry fields give up focus whenever the view model sends
 * "LoginButtonTapped", and changes back-button handling when the login type is "OnResume".
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using One.ViewModels;

namespace One.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MainPage : ContentPage
	{
		private MainPageViewModel ViewModel => BindingContext as MainPageViewModel;

		public MainPage()
		{
			InitializeComponent();

			// Only the entry that currently has focus is told to unfocus.
			MessagingCenter.Subscribe<MainPageViewModel>(this, "LoginButtonTapped", (sender) =>
			{
				if (entryBenutzername.IsFocused)
				{
					entryBenutzername.Unfocus();
				}
				else if (entryPasswort.IsFocused)
				{
					entryPasswort.Unfocus();
				}
			});
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
		}

		protected override bool OnBackButtonPressed()
		{
			// Returning false marks the press as unhandled, so the platform's default back action
			// runs instead of the base page logic.
			if (ViewModel.LoginType == "OnResume") return false;
			return base.OnBackButtonPressed();
		}
	}
}
