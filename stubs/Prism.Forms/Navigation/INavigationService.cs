// Stands in for Prism.Navigation.INavigationService and the navigation callbacks (Prism.Forms), written from the app's calls.
using System;
using System.Threading.Tasks;

namespace Prism.Navigation
{
    /// <summary>
    /// Navigation by registered page names, bound to the page it was handed to.
    /// The optional arguments are the ones Prism's extension methods take.
    /// </summary>
    public interface INavigationService
    {
        Task<INavigationResult> NavigateAsync(string name, INavigationParameters parameters = null, bool? useModalNavigation = null, bool animated = true);

        Task<INavigationResult> GoBackAsync(INavigationParameters parameters = null, bool? useModalNavigation = null, bool animated = true);
    }

    /// <summary>
    /// Outcome of a navigation; like Prism, a failure is reported here rather than thrown.
    /// </summary>
    public interface INavigationResult
    {
        bool Success { get; }

        Exception Exception { get; }
    }

    public interface INavigatingAware
    {
        void OnNavigatingTo(INavigationParameters parameters);
    }

    public interface INavigatedAware
    {
        void OnNavigatedFrom(INavigationParameters parameters);

        void OnNavigatedTo(INavigationParameters parameters);
    }

    public interface INavigationAware : INavigatingAware, INavigatedAware
    {
    }

    /// <summary>
    /// A MasterDetailPage answers whether its master stays open after its detail was navigated.
    /// </summary>
    public interface IMasterDetailPageOptions
    {
        bool IsPresentedAfterNavigation { get; }
    }
}
