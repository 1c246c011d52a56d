// Stands in for the Mitaro3Toolkit library: the small interfaces the app implements (ICookieService,
// IPageNavigationAware), written from the app's calls.
namespace Mitaro3Toolkit
{
    public interface ICookieService
    {
        void SetCookie(string token);
    }

    /// <summary>
    /// Pages pass their appearing and disappearing on to view models that implement this.
    /// </summary>
    public interface IPageNavigationAware
    {
        void OnAppearing();

        void OnDisappearing();
    }
}
