/*
 * A list cell for one file entry: tapping its label finds the page view model through the
 * enclosing ListView, runs its layout tap command, then asks it to download the file named by the
 * label text, passing the label's position and size.
 */
using System;
using System.Collections.Generic;
using One.ViewModels;
using Prism.Mvvm;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace One.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class LeftFileViewCell : ViewCell
	{
		public LeftFileViewCell()
		{
			InitializeComponent();

            this.StyleId = "none";

            // On Android, any existing recognizers are replaced by one tap recognizer with no
            // handler attached here.
            if (Device.RuntimePlatform.Equals("Android"))
            {
                this.View.GestureRecognizers.Clear();
                this.View.GestureRecognizers.Add(new TapGestureRecognizer());
            }
        }

        void Handle_Tapped(object sender, System.EventArgs e) {
			var senderLabel = sender as Label;
			// Assumes the cell's view sits two parents below a ListView bound to
			// MessagePhonePageViewModel.
			var viewModel = (this.View.Parent.Parent as ListView).BindingContext as MessagePhonePageViewModel;
		  
			viewModel.LayoutTapCommand.Execute();

			string filePath = senderLabel.Text;
		  
			Dictionary<string,object> parameters = new Dictionary<string, object>();
			parameters.Add("PARAM_FILEPATH",filePath);
			// Order is X, Y, Width, Height; X and Y are relative to the label's parent.
			parameters.Add("PARAM_RECT", new double[] {senderLabel.X,senderLabel.Y,senderLabel.Width,senderLabel.Height});
			viewModel.DownloadFileCommand.Execute(parameters);
		}
	}
}
