using Xamarin.Forms;

namespace One.Views
{
    public partial class ChatInformationPage : ContentPage
    {
        /// <summary>
        /// The other half of the participant row loader in
        /// ChatInformationPage.ParticipantRow.xaml.cs: the page whose handlers and resources each
        /// row uses.
        /// </summary>
        private sealed partial class ParticipantItemTemplate
        {
            internal ChatInformationPage root;
        }
    }
}
