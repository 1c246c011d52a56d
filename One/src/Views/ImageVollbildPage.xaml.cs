/*
 * Page showing an image without a navigation bar, passing back taps to the view model's command
 * and clearing its IsBusy flag once the image loads; both handlers need the BindingContext set to
 * that view model.
 */
namespace One.Views {
	using System;
	using Xamarin.Forms;
	using Xamarin.Forms.Xaml;
	
	
	[global::Xamarin.Forms.Xaml.XamlCompilationAttribute(global::Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
	public partial class ImageVollbildPage : global::Xamarin.Forms.ContentPage {
		
		public ImageVollbildPage() {
			this.InitializeComponent();
			global::Xamarin.Forms.NavigationPage.SetHasNavigationBar(this, false);
		}
		
		private One.ViewModels.ImageVollbildPageViewModel ViewModel {
			get {
				// The `as` cast yields null for any other BindingContext, so either handler would
				// then throw.
				return this.BindingContext as One.ViewModels.ImageVollbildPageViewModel;
			}
		}
		
		private void Handle_BackTapped(object sender, System.EventArgs e) {
			ViewModel.OnBackClickedCommand.Execute();
		}
		
		private void Handle_ImageLoadingSuccessful(object sender, System.EventArgs e) {
			ViewModel.IsBusy = false;
		}
	}
}
