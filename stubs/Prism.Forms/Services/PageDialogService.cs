// Stands in for Prism.Services.PageDialogService (Prism.Forms), written from the app's calls.
using System.Threading.Tasks;
using Prism.Navigation;
using Xamarin.Forms;

namespace Prism.Services
{
    /// <summary>
    /// Shows alerts and action sheets through the page on screen; Xamarin.Forms hands the request to the platform.
    /// </summary>
    internal sealed class PageDialogService : IPageDialogService
    {
        private readonly Application _application;

        public PageDialogService(Application application)
        {
            _application = application;
        }

        public Task DisplayAlertAsync(string title, string message, string cancelButton)
        {
            return VisiblePage().DisplayAlert(title, message, cancelButton);
        }

        public Task<bool> DisplayAlertAsync(string title, string message, string acceptButton, string cancelButton)
        {
            return VisiblePage().DisplayAlert(title, message, acceptButton, cancelButton);
        }

        public Task<string> DisplayActionSheetAsync(string title, string cancelButton, string destroyButton, params string[] otherButtons)
        {
            return VisiblePage().DisplayActionSheet(title, cancelButton, destroyButton, otherButtons);
        }

        private Page VisiblePage()
        {
            return PageNavigationService.GetVisiblePage(_application) ?? new ContentPage();
        }
    }
}
