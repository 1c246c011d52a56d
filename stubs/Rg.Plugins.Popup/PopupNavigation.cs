// Stands in for Rg.Plugins.Popup.Services.PopupNavigation; the app calls only the static
// PopupNavigation.RemovePageAsync(this, true) from its popup page.
using System;
using System.Linq;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Services
{
    public static class PopupNavigation
    {
        /// <summary>
        /// Takes the popup off the screen: off the modal stack when it is shown modally, else out
        /// of the navigation page that holds it.
        /// </summary>
        public static async Task RemovePageAsync(PopupPage page, bool animate = true)
        {
            if (page == null)
            {
                throw new ArgumentNullException(nameof(page));
            }
            var navigation = Application.Current?.MainPage?.Navigation ?? page.Navigation;
            if (navigation.ModalStack.LastOrDefault() == page)
            {
                await navigation.PopModalAsync(animate);
            }
            else if (page.Parent is NavigationPage navigationPage)
            {
                if (navigationPage.CurrentPage == page)
                {
                    await navigationPage.PopAsync(animate);
                }
                else
                {
                    navigationPage.Navigation.RemovePage(page);
                }
            }
            else
            {
                throw new InvalidOperationException("The popup page is not shown.");
            }
        }
    }
}
