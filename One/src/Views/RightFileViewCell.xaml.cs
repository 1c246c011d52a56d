/*
 * Shows a file entry in a message list and starts a download when its label is tapped, using the
 * page view model found through the enclosing ListView. On Android, the tap recognizers declared
 * in markup are replaced at construction.
 */
using System;
using System.Collections.Generic;
using FFImageLoading.Transformations;
using One.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace One.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RightFileViewCell : ViewCell
    {
        public RightFileViewCell()
        {
            InitializeComponent();
            StyleId = "none";
          

            if (Device.RuntimePlatform == "Android")
            {
                // The new recognizer has no command or handler attached here.
                View.GestureRecognizers.Clear();
                View.GestureRecognizers.Add(new TapGestureRecognizer());
            }
        }

		void Handle_Tapped(object sender, EventArgs e)
        {
            var tappedLabel = sender as Label;
            // Expects the view to sit two parents below the ListView. Any other nesting gives a
            // null view model.
            MessagePhonePageViewModel viewModel = (((View.Parent.Parent) as ListView).BindingContext as MessagePhonePageViewModel); 
            viewModel.LayoutTapCommand.Execute();
            string filename = tappedLabel.Text;
            Dictionary<string, object> param = new Dictionary<string, object>();
            param.Add("PARAM_FILEPATH", filename);
            param.Add("PARAM_RECT", new double[] { 0, 0, 1, 1 });
            // The label text is passed as the file path, with a fixed 0,0,1,1 rectangle.
            viewModel.DownloadFileCommand.Execute(param);
		}
    }
}
