// Stands in for Prism.Navigation.PageNavigationService (Prism.Forms), written from the app's calls:
// navigation by registered page names over Xamarin.Forms' own page stacks, with the
// INavigatingAware/INavigatedAware calls on the pages and their view models.
#pragma warning disable CS0618 // MasterDetailPage is obsolete in Xamarin.Forms 5 but the app uses it
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Prism.Ioc;
using Prism.Mvvm;
using Xamarin.Forms;

namespace Prism.Navigation
{
    /// <summary>
    /// A navigation service belongs to one view (the page or cell whose view model received it) or,
    /// with no view, to the application. Relative names are pushed from that view's page: onto the
    /// NavigationPage it lives in, or modally when there is none. "/Name" replaces Application.MainPage.
    /// In "Nav/Name" the page after a NavigationPage becomes its root.
    /// </summary>
    internal sealed class PageNavigationService : INavigationService
    {
        private readonly Application _application;
        private readonly Container _container;
        private readonly Element _view;

        public PageNavigationService(Application application, Container container, Element view)
        {
            _application = application;
            _container = container;
            _view = view;
        }

        #region INavigationService

        public async Task<INavigationResult> NavigateAsync(string name, INavigationParameters parameters = null, bool? useModalNavigation = null, bool animated = true)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(name))
                {
                    throw new ArgumentException("No page name was given.", nameof(name));
                }
                var absolute = name.StartsWith("/", StringComparison.Ordinal);
                var pages = new List<Page>();
                var pageParameters = new List<INavigationParameters>();
                foreach (var segment in name.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var query = segment.IndexOf('?');
                    pages.Add(CreatePage(query < 0 ? segment : segment.Substring(0, query)));
                    pageParameters.Add(SegmentParameters(query < 0 ? null : segment.Substring(query + 1), parameters));
                }

                // Pages that nest into the one before them (a NavigationPage's root, a MasterDetailPage's
                // detail, or a push inside the same NavigationPage) are put together before they are shown.
                var together = 1;
                for (; together < pages.Count; together++)
                {
                    var outer = pages[together - 1];
                    var inner = pages[together];
                    var navigationPage = outer as NavigationPage ?? FindNavigationPage(outer);
                    if (outer is MasterDetailPage masterDetailPage)
                    {
                        SetDetail(masterDetailPage, inner);
                    }
                    else if (navigationPage != null)
                    {
                        await navigationPage.PushAsync(inner, false);
                    }
                    else
                    {
                        break;
                    }
                }

                var fromPage = GetVisiblePage(_application);
                for (var i = 0; i < together; i++)
                {
                    OnNavigatingTo(pages[i], pageParameters[i]);
                }
                var context = absolute ? null : ContextPage();
                if (context == null)
                {
                    await ReplaceMainPage(pages[0]);
                }
                else
                {
                    await Push(context, pages[0], useModalNavigation, animated);
                }
                OnNavigatedFrom(fromPage, pageParameters[0]);
                for (var i = 0; i < together; i++)
                {
                    OnNavigatedTo(pages[i], pageParameters[i]);
                }

                // Any further page is pushed from the one before it, as a separate step.
                for (var i = together; i < pages.Count; i++)
                {
                    OnNavigatingTo(pages[i], pageParameters[i]);
                    await Push(pages[i - 1], pages[i], null, animated);
                    OnNavigatedFrom(GetLeafPage(pages[i - 1]), pageParameters[i]);
                    OnNavigatedTo(pages[i], pageParameters[i]);
                }
                return NavigationResult.Succeeded;
            }
            catch (Exception ex)
            {
                // As in Prism, a failed navigation is reported in the result and not thrown.
                Console.Error.WriteLine($"Navigation to '{name}' failed: {ex}");
                return new NavigationResult(ex);
            }
        }

        public async Task<INavigationResult> GoBackAsync(INavigationParameters parameters = null, bool? useModalNavigation = null, bool animated = true)
        {
            try
            {
                var page = ContextPage() ?? throw new InvalidOperationException("There is no page to go back from.");
                var navigationPage = page as NavigationPage ?? FindNavigationPage(page);
                var modal = useModalNavigation ?? (navigationPage == null || GoBackModal(navigationPage));
                var segmentParameters = SegmentParameters(null, parameters);
                Page popped;
                Page reached;
                if (modal)
                {
                    var modalStack = _application.MainPage?.Navigation.ModalStack;
                    if (modalStack == null || modalStack.Count == 0)
                    {
                        throw new InvalidOperationException("There is no modal page to go back from.");
                    }
                    reached = GetLeafPage(modalStack.Count > 1 ? modalStack[modalStack.Count - 2] : _application.MainPage);
                }
                else
                {
                    var stack = navigationPage?.Navigation.NavigationStack;
                    if (stack == null || stack.Count < 2)
                    {
                        throw new InvalidOperationException("There is no page to go back to in this NavigationPage.");
                    }
                    reached = GetLeafPage(stack[stack.Count - 2]);
                }
                // As in Prism, the page gone back to hears OnNavigatingTo before the pop, with the same parameters.
                OnNavigatingTo(reached, segmentParameters);
                popped = modal ? await _application.MainPage.Navigation.PopModalAsync(animated) : await navigationPage.PopAsync(animated);
                OnNavigatedFrom(GetLeafPage(popped), segmentParameters);
                OnNavigatedTo(reached, segmentParameters);
                return NavigationResult.Succeeded;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"Going back failed: {ex}");
                return new NavigationResult(ex);
            }
        }

        #endregion

        #region Pages

        private Page CreatePage(string name)
        {
            if (!(_container.Resolve(typeof(object), name) is Page page))
            {
                throw new InvalidOperationException($"'{name}' is not registered as a page.");
            }
            // As in Prism, a page that doesn't say otherwise gets its view model.
            if (!page.IsSet(ViewModelLocator.AutowireViewModelProperty))
            {
                ViewModelLocator.SetAutowireViewModel(page, true);
            }
            return page;
        }

        /// <summary>
        /// The page this service belongs to: the view's page, or for the application its MainPage (as in Prism).
        /// A view not (or no longer) inside a page falls back to the page on screen.
        /// </summary>
        private Page ContextPage()
        {
            if (_view == null)
            {
                return _application.MainPage;
            }
            for (Element element = _view; element != null; element = element.Parent)
            {
                if (element is Page page)
                {
                    return page;
                }
            }
            return GetVisiblePage(_application);
        }

        private async Task ReplaceMainPage(Page page)
        {
            var navigation = _application.MainPage?.Navigation;
            while (navigation != null && navigation.ModalStack.Count > 0)
            {
                await navigation.PopModalAsync(false);
            }
            _application.MainPage = page;
        }

        private async Task Push(Page context, Page page, bool? useModalNavigation, bool animated)
        {
            if (useModalNavigation != true && context is MasterDetailPage masterDetailPage)
            {
                SetDetail(masterDetailPage, page);
                return;
            }
            var navigationPage = context as NavigationPage ?? FindNavigationPage(context);
            if (useModalNavigation ?? navigationPage == null)
            {
                await _application.MainPage.Navigation.PushModalAsync(page, animated);
            }
            else if (navigationPage == null)
            {
                // What Xamarin.Forms does on Android for a push outside a NavigationPage.
                throw new InvalidOperationException("PushAsync is not supported globally on Android, please use a NavigationPage.");
            }
            else
            {
                await navigationPage.PushAsync(page, animated);
            }
        }

        private void SetDetail(MasterDetailPage masterDetailPage, Page detail)
        {
            masterDetailPage.Detail = detail;
            var options = masterDetailPage as IMasterDetailPageOptions ?? masterDetailPage.BindingContext as IMasterDetailPageOptions;
            masterDetailPage.IsPresented = options != null && options.IsPresentedAfterNavigation;
        }

        /// <summary>
        /// Going back without a given mode pops modally when the NavigationPage is at its root and
        /// is itself shown modally (or sits in a modal TabbedPage), as in Prism.
        /// </summary>
        private bool GoBackModal(NavigationPage navigationPage)
        {
            if (navigationPage.CurrentPage != navigationPage.RootPage)
            {
                return false;
            }
            if (navigationPage.Parent is TabbedPage tabbedPage)
            {
                return tabbedPage != _application.MainPage;
            }
            return !(navigationPage.Parent is MasterDetailPage) && navigationPage != _application.MainPage;
        }

        private static NavigationPage FindNavigationPage(Page page)
        {
            for (var element = page.Parent; element != null; element = element.Parent)
            {
                if (element is NavigationPage navigationPage)
                {
                    return navigationPage;
                }
            }
            return null;
        }

        /// <summary>
        /// The page on screen: the top modal page (or MainPage), followed into NavigationPage,
        /// TabbedPage and MasterDetailPage.
        /// </summary>
        internal static Page GetVisiblePage(Application application)
        {
            var mainPage = application?.MainPage;
            if (mainPage == null)
            {
                return null;
            }
            return GetLeafPage(mainPage.Navigation.ModalStack.LastOrDefault() ?? mainPage);
        }

        private static Page GetLeafPage(Page page)
        {
            while (true)
            {
                var inner = page is NavigationPage navigationPage ? navigationPage.CurrentPage
                    : page is TabbedPage tabbedPage ? tabbedPage.CurrentPage
                    : page is MasterDetailPage masterDetailPage ? masterDetailPage.Detail
                    : null;
                if (inner == null || inner == page)
                {
                    return page;
                }
                page = inner;
            }
        }

        #endregion

        #region Navigation callbacks

        /// <summary>
        /// Each page reached gets its own parameters: the segment's query, then the given ones.
        /// </summary>
        private static INavigationParameters SegmentParameters(string query, INavigationParameters given)
        {
            var result = new NavigationParameters();
            if (!string.IsNullOrEmpty(query))
            {
                foreach (var pair in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var equals = pair.IndexOf('=');
                    result.Add(Uri.UnescapeDataString(equals < 0 ? pair : pair.Substring(0, equals)),
                        equals < 0 ? null : Uri.UnescapeDataString(pair.Substring(equals + 1)));
                }
            }
            if (given != null)
            {
                foreach (var entry in given)
                {
                    result.Add(entry.Key, entry.Value);
                }
            }
            return result;
        }

        /// <summary>
        /// A TabbedPage reached passes OnNavigatingTo to all its tabs and OnNavigatedTo to the selected one,
        /// each tab followed into its NavigationPage.
        /// </summary>
        private static IEnumerable<Page> Tabs(Page page, bool all)
        {
            if (!(page is TabbedPage tabbedPage))
            {
                yield break;
            }
            foreach (var child in all ? tabbedPage.Children : new List<Page> { tabbedPage.CurrentPage })
            {
                if (child == null)
                {
                    continue;
                }
                yield return child;
                if (child is NavigationPage navigationPage && navigationPage.CurrentPage != null)
                {
                    yield return navigationPage.CurrentPage;
                }
            }
        }

        private static void OnNavigatingTo(Page page, INavigationParameters parameters)
        {
            Invoke<INavigatingAware>(page, aware => aware.OnNavigatingTo(parameters));
            foreach (var tab in Tabs(page, true))
            {
                Invoke<INavigatingAware>(tab, aware => aware.OnNavigatingTo(parameters));
            }
        }

        private static void OnNavigatedTo(Page page, INavigationParameters parameters)
        {
            Invoke<INavigatedAware>(page, aware => aware.OnNavigatedTo(parameters));
            foreach (var tab in Tabs(page, false))
            {
                Invoke<INavigatedAware>(tab, aware => aware.OnNavigatedTo(parameters));
            }
        }

        private static void OnNavigatedFrom(Page page, INavigationParameters parameters)
        {
            Invoke<INavigatedAware>(page, aware => aware.OnNavigatedFrom(parameters));
        }

        /// <summary>
        /// The page first, then its view model, as Prism does.
        /// </summary>
        private static void Invoke<T>(Page page, Action<T> action) where T : class
        {
            if (page == null)
            {
                return;
            }
            if (page is T pageAware)
            {
                action(pageAware);
            }
            if (page.BindingContext is T viewModelAware && !ReferenceEquals(page.BindingContext, page))
            {
                action(viewModelAware);
            }
        }

        #endregion
    }

    internal sealed class NavigationResult : INavigationResult
    {
        public static readonly NavigationResult Succeeded = new NavigationResult(null);

        public NavigationResult(Exception exception)
        {
            Exception = exception;
        }

        public bool Success => Exception == null;

        public Exception Exception { get; }
    }
}
