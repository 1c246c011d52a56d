/*
 * Draws an AppTabbedPage on Android as a bottom tab bar, with the selected child page's native
 * view above it. OnElementChanged builds the bar from the children, shows the first page and
 * attaches a badge to each tab. Tab clicks arrive through OnTabSelected and go to ShowPage, which
 * swaps which page renderer is visible and sets the element's CurrentPage. Each child page's
 * renderer is created once, added as a child view, and after that only hidden or shown. Adding or
 * removing a child rebuilds the whole bar and its badges, and OnLayout splits the space between
 * the page and the bar on each layout pass.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Android.Widget;
using BottomNavigationBar;
using BottomNavigationBar.Listeners;
using Mitaro3Toolkit;
using Mitaro3Toolkit.DependencyServiceManager;
using One.Views;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using View = Android.Views.View;
using ViewStates = Android.Views.ViewStates;
using MeasureSpecMode = Android.Views.MeasureSpecMode;

namespace One.Droid
{
    public class AppTabbedPageRenderer : VisualElementRenderer<AppTabbedPage>, IOnTabClickListener
    {
        /// <summary>
        /// Resolved once in the constructor; used to log page layout failures and badge texts that
        /// are not numbers.
        /// </summary>
        private readonly IMitaroLogger _mitaroLogger;

        /// <summary>
        /// Replaced by a new instance each time PopulateChildren runs, so code must read the field
        /// fresh rather than keep its own reference.
        /// </summary>
        private BottomBar _bottomBar;
        /// <summary>
        /// The page whose renderer is currently visible; UnloadCurrentPage hides that renderer
        /// before the field moves to another page.
        /// </summary>
        private Page _currentPage;
        /// <summary>
        /// Milliseconds OnTabAdded waits before it rebuilds the bar for the new child.
        /// </summary>
        private const int DeleayBeforeTabAdded = 10;
        /// <summary>
        /// Position last passed to ShowPage; -1 means none, so the next ShowPage call loads its
        /// page.
        /// </summary>
        private int _lastSelectedTabIndex;

        /// <summary>
        /// One badge per child page, keyed by the page, filled by AddTabBadge and overwritten on
        /// each rebuild.
        /// </summary>
        protected readonly Dictionary<Element, BottomBarBadge> BadgeViews =
            new Dictionary<Element, BottomBarBadge>();

        public AppTabbedPageRenderer(Android.Content.Context context) : base(context)
        {
            _mitaroLogger = DependencyServiceManager.DependencyService.Get<IMitaroLogger>();

            // Starting at -1 makes the first ShowPage(0) differ from the stored index, so the
            // first page is loaded.
            _lastSelectedTabIndex = -1;

            // With AutoPackage off, the base renderer does not add views for child elements;
            // LoadCurrentPage adds each page's view itself.
            AutoPackage = false;
        }

        /// <summary>
        /// Called by the bottom bar on a tab click, because CreateBottomBar registers this renderer
        /// as the bar's listener.
        /// </summary>
        public void OnTabSelected(int position)
        {
            LoadPageContent(position);
        }

        /// <summary>
        /// A click on the tab that is already selected does nothing.
        /// </summary>
        public void OnTabReSelected(int position)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<AppTabbedPage> e)
        {
            base.OnElementChanged(e);

            // The old element's page renderer and bar are disposed before the new element builds
            // its own bar.
            if (e.OldElement != null)
            {
                ClearElement(e.OldElement);
            }

            if (e.NewElement != null)
            {
                InitializeElement(e.NewElement);
            }

            // Badges and child events are set up only when a new element produced a bar.
            if (Element == null || _bottomBar == null)
            {
                return;
            }

            // One badge per bar item; AddTabBadge also subscribes to each child's property
            // changes, so later badge text changes reach the tab.
            for (int i = 0; i < _bottomBar.Items.Count(); i++)
            {
                AddTabBadge(i);
            }

            Element.ChildAdded += OnTabAdded;
            Element.ChildRemoved += OnTabRemoved;
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            // Keeps the highlighted tab in line with CurrentPage, whether it was set from code or
            // by ShowPage, then shows every badge whose count is not zero.
            if (e.PropertyName == "CurrentPage")
            {
                var position = Element.Children.IndexOf(Element.CurrentPage);
                _bottomBar.SelectTabAtPosition(position, animate: true);
                var page = Element.Children[position];
                if (BadgeViews != null)
                {
                    foreach (var badgeView in BadgeViews.Values)
                    {
                        if (badgeView != null && badgeView.Count != 0) badgeView.Show(false);
                    }
                }
            }
        }

        /// <summary>
        /// Cleanup detaches the handlers from the element and its children first; only an explicit
        /// dispose also tears down the page renderer and the bar.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            Cleanup(Element);

            if (disposing)
            {
                ClearElement(Element);
            }

            base.Dispose(disposing);
        }

        private void Cleanup(TabbedPage page)
        {
            if (page == null)
            {
                return;
            }

            foreach (var badgeView in page.Children)
            {
                badgeView.PropertyChanged -= OnTabbedPagePropertyChanged;
            }

            page.ChildAdded -= OnTabAdded;
            page.ChildRemoved -= OnTabRemoved;
        }

        /// <summary>
        /// Lays the current page out above the bar and the bar along the bottom edge.
        /// </summary>
        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            Page currentPageBefore = null;
            if (Element == null)
            {
                return;
            }

            if (Element != null)
            {
                var currentPageAppTabbedPage = Element;
                // Only a OneNavigationPage tab has a nested current page to inspect; for any other
                // tab currentPageBefore stays null.
                var currentPageNavigationPage = (currentPageAppTabbedPage.CurrentPage as OneNavigationPage);
                currentPageBefore = currentPageNavigationPage?.CurrentPage;
            }

            // l, t, r and b are pixels, so width and height are the pixel space given to this
            // renderer.
            int width = r - l;
            int height = b - t;

            // measure bottom bar
            _bottomBar.Measure(MeasureSpec.MakeMeasureSpec(width, MeasureSpecMode.Exactly),
                MeasureSpec.MakeMeasureSpec(height, MeasureSpecMode.AtMost));

            // measure bottom bar to get its size
            _bottomBar.Measure(MeasureSpec.MakeMeasureSpec(width, MeasureSpecMode.Exactly),
                MeasureSpec.MakeMeasureSpec(_bottomBar.ItemContainer.MeasuredHeight, MeasureSpecMode.Exactly));

            int heightDelta;

            // With a MessagePhonePage showing, heightDelta is 0: the page gets the full height and
            // the bar is laid out with zero height at the bottom edge.
            if (currentPageBefore != null && currentPageBefore is MessagePhonePage)
            {
                heightDelta = 0;
            }
            else
            {
                // The height comes from the second measure pass, which fixed the bar to the
                // natural height its item container reported in the first, AtMost pass.
                heightDelta = _bottomBar.ItemContainer.MeasuredHeight;

            }

            // A one-pixel-high view the full width of the bar, colored with the
            // pageHeaderBottomLine resource, is added to the bar as a border line.
            View bottomviewBorder = new View(Context);
            var bottomBarHeaderBackgroundLine = (Color)Xamarin.Forms.Application.Current.Resources["pageHeaderBottomLine"];
            var lineColor = bottomBarHeaderBackgroundLine.ToAndroid();
            bottomviewBorder.SetBackgroundColor(lineColor);
            _bottomBar.AddView(bottomviewBorder, width, 1);

            // Forms measures in device-independent units, so pixel sizes are divided by the
            // display density. With width 1080, height 1920, a bar of 168 and density 3, the page
            // gets 360 by 584.
            float density = Android.Content.Res.Resources.System.DisplayMetrics.Density;

            double currentPageWidth = width / density;
            double currentPageHeight = (height - heightDelta) / density;


            if (_currentPage != null)
            {
                var renderer = Platform.GetRenderer(_currentPage);

                if (renderer != null)
                {
                    renderer.Element.Measure(currentPageWidth, currentPageHeight);
                    renderer.Element.Layout(new Rectangle(0, 0, currentPageWidth, currentPageHeight));
                    // A failure in the page renderer's own layout update is logged, and the bar is
                    // still laid out below.
                    try
                    {
                        renderer.UpdateLayout();
                    }
                    catch (Exception ex)
                    {
                        _mitaroLogger.Error(ex.Message, ex);
                    }
                }
            }

            // The bar spans from heightDelta above the bottom edge down to that edge; with t at 0
            // in the numbers above, that is 1752 to 1920.
            _bottomBar.Layout(0, (b - heightDelta), width, b);
        }

        private void InitializeElement(AppTabbedPage element)
        {
            PopulateChildren(element);
        }

        /// <summary>
        /// Builds a fresh bar from the current children and shows the first tab; RebuildBottomBar
        /// reselects the page that was current afterwards.
        /// </summary>
        private void PopulateChildren(AppTabbedPage element)
        {
            // Remove any children which may have already been created
            _bottomBar?.RemoveFromParent();

            _bottomBar = CreateBottomBar(element.Children);
            AddView(_bottomBar);

            // Reset so that LoadPageContent(0) loads the first page even if tab 0 was already the
            // stored selection.
            _lastSelectedTabIndex = -1;
            LoadPageContent(0);
        }

        /// <summary>
        /// Removes and disposes the visible page's renderer and the bar; renderers of other pages,
        /// which were only hidden, are not touched here.
        /// </summary>
        private void ClearElement(AppTabbedPage element)
        {
            if (_currentPage != null)
            {
                var renderer = Platform.GetRenderer(_currentPage);

                if (renderer != null)
                {
                    renderer.View.RemoveFromParent();
                    renderer.View.Dispose();
                    renderer.Dispose();
                    _currentPage = null;
                }

                if (_bottomBar != null)
                {
                    _bottomBar.RemoveFromParent();
                    _bottomBar.Dispose();
                    _bottomBar = null;
                }
            }
        }

        /// <summary>
        /// Registers this renderer for tab clicks, uses fixed mode, adds one tab per page, makes
        /// the item container white and gives every tab the same active color.
        /// </summary>
        private BottomBar CreateBottomBar(IEnumerable<Page> pageIntents)
        {
            var bbar = new BottomBar(Context);
            bbar.SetOnTabClickListener(this);
            bbar.UseFixedMode();

            PopulateBottomBarItems(bbar, pageIntents);
            bbar.ItemContainer.SetBackgroundColor(Resources.GetColor(Resource.Color.OneWhite));
            for (int position = 0; position < bbar.Items.Count(); position++)
            {
                bbar.MapColorForTab(position, "#025C9C");
            }
            bbar.SetActiveTabColor("#025C9C");

            return bbar;
        }

        private void PopulateBottomBarItems(BottomBar bar, IEnumerable<Page> pages)
        {
            // Each tab takes its icon from the page's Icon through ResourceManager.GetDrawable and
            // its label from the page's Title, in child order, so tab positions match
            // Element.Children indices.
            var barItems = pages.Select(x => new BottomBarTab(ResourceManager.GetDrawable(Context, x.Icon), x.Title));

            bar.SetItems(barItems.ToArray());
        }

        private void LoadPageContent(int position)
        {
            ShowPage(position);
        }

        /// <summary>
        /// Reselecting the same position skips the load, but the position is still stored.
        /// </summary>
        private void ShowPage(int position)
        {
            if (position != _lastSelectedTabIndex)
            {
                // Setting CurrentPage raises the property change that OnElementPropertyChanged
                // uses to highlight the matching tab.
                Element.CurrentPage = Element.Children[position];

                if (Element.CurrentPage != null)
                {
                    LoadPageContent(Element.CurrentPage);
                }
            }

            _lastSelectedTabIndex = position;
        }

        private void LoadPageContent(Page page)
        {
            // The order matters: the old page is hidden while _currentPage still refers to it, and
            // only then does the field move to the new page.
            UnloadCurrentPage();

            // Initialize the new page
            _currentPage = page;
            LoadCurrentPage();

            Element.CurrentPage = _currentPage;
        }

        /// <summary>
        /// A page's renderer is created and added as a child view only the first time the page is
        /// shown; later visits reuse it and change only its visibility.
        /// </summary>
        private void LoadCurrentPage()
        {
            var currentPage = _currentPage;

            var renderer = Platform.GetRenderer(currentPage);

            if (renderer == null)
            {
                renderer = Platform.CreateRendererWithContext(currentPage, Context);
                Platform.SetRenderer(currentPage, renderer);
                AddView(renderer.View);
            }

            renderer.View.Visibility = ViewStates.Visible;
        }

        private void UnloadCurrentPage()
        {
            // Hide the old page while loading the new one. This makes the
            // animation look slightly better and makes the Window fill more
            // look more correct.
            if (_currentPage != null)
            {
                var currentRenderer = Platform.GetRenderer(_currentPage);

                if (currentRenderer != null)
                {
                    currentRenderer.View.Visibility = ViewStates.Invisible;
                }
            }
        }

        /// <summary>
        /// Subscribes to the child's property changes, creates its badge in the page's TabBadge
        /// color (red when none is set), starts it hidden, stores it, and applies the current badge
        /// text.
        /// </summary>
        private void AddTabBadge(int tabIndex)
        {
            var target = Element.Children[tabIndex];
            target.PropertyChanged += OnTabbedPagePropertyChanged;

            BottomBarBadge badgeView = null;

            var color = TabBadge.GetBadgeColor(target);

            if (color != Color.Default)
            {
                badgeView = _bottomBar.MakeBadgeForTabAt(tabIndex, color.ToString(), 0);
            }
            else
            {
                badgeView = _bottomBar.MakeBadgeForTabAt(tabIndex, "#FF0000", 0);
            }
            badgeView.Hide(false);

            BadgeViews[target] = badgeView;

            // Text is applied at once only for a tab the bar already has.
            if (_bottomBar.Items.Length > tabIndex)
            {
                UpdateTabBadgeText(badgeView, target);
            }
        }

        private void UpdateTabBadgeText(BottomBarBadge badge, Element element)
        {
            // Find page
            var text = TabBadge.GetBadgeText(element);

            // An empty or null text leaves the count unchanged. Text that int.Parse rejects, such
            // as "3a" or a number beyond int range, is logged and also leaves the count unchanged.
            if (!string.IsNullOrEmpty(text))
            {
                try
                {
                    ResetBadgeCount(badge, int.Parse(text));
                }
                catch (Exception ex)
                {
                    _mitaroLogger.Error("Wert für BadgeCount muss numerisch sein", ex);
                }
            }

            // Hide the badge when its count is zero, otherwise show it
            if (badge.Count == 0)
            {
                badge.Hide(false);
            }
            else
            {
                badge.Show(false);
            }
        }


        /// <summary>
        /// Stores the count, then sizes the badge from its current Text and font. For example, text
        /// 20 px wide in a font 40 px high gives 25 by 50, and the width is then raised to 50.
        /// </summary>
        private void ResetBadgeCount(BottomBarBadge badge, int count)
        {
            badge.Count = count;

            Android.Views.ViewGroup.LayoutParams layoutParameters;
            using (var textBoundsRect = new Android.Graphics.Rect())
            {
                badge.Paint.GetTextBounds(badge.Text, 0, badge.Text.Length, textBoundsRect);
                layoutParameters = badge.LayoutParameters;

                // The height will be the same regardless of the number inside.
                badge.SetSingleLine();

                // Width should be the width of the text (inside padding)...
                layoutParameters.Width = (int)Math.Round(badge.Paint.MeasureText(badge.Text) * 1.25);

                // ...and the height should be the max value of the height of the number.
                var fm = badge.Paint.GetFontMetrics();
                layoutParameters.Height = (int)Math.Round((fm.Bottom - fm.Top) * 1.25);
            }

            // Make sure the view is always wider than it is high (even if just by one pixel)
            // so that the width is measured as width and not as height.
            if (layoutParameters.Width < layoutParameters.Height)
            {
                layoutParameters.Width = layoutParameters.Height;
            }

            badge.LayoutParameters = layoutParameters;
        }


        /// <summary>
        /// Reacts only to badge text changes raised by a child page; other properties and senders
        /// that are not pages are ignored.
        /// </summary>
        protected virtual void OnTabbedPagePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var child = sender as Page;
            if (child == null)
            {
                return;
            }

            if (e.PropertyName == TabBadge.BadgeTextProperty.PropertyName)
            {
                if (CheckValidTabIndex(child, out var index))
                {
                    // Element.Children[index] is the sender itself, so this is the badge that
                    // AddTabBadge stored for it.
                    var page = Element.Children[index];
                    UpdateTabBadgeText(BadgeViews[page], child);
                }

                return;
            }
        }

        /// <summary>
        /// A tab added after the bar was built falls at or beyond Items.Length until OnTabAdded
        /// rebuilds the bar, so this returns false for it until then.
        /// </summary>
        public bool CheckValidTabIndex(Page page, out int tabIndex)
        {
            // IndexOf returns -1 when the page is not a child of the element.
            tabIndex = Element.Children.IndexOf(page);

            return tabIndex < _bottomBar.Items.Length;
        }

        /// <summary>
        /// Unsubscribes and forgets the badge entry for the removed child, then rebuilds the bar.
        /// </summary>
        private void OnTabRemoved(object sender, ElementEventArgs e)
        {
            e.Element.PropertyChanged -= OnTabbedPagePropertyChanged;
            BadgeViews.Remove(e.Element);
            RebuildBottomBar();
        }

        /// <summary>
        /// Every child is unsubscribed first because AddTabBadge subscribes again, so each child
        /// keeps one handler instead of gaining another on every rebuild.
        /// </summary>
        private void RebuildBottomBar()
        {
            if (Element == null)
            {
                return;
            }

            var current = Element.CurrentPage;
            foreach (var child in Element.Children)
            {
                child.PropertyChanged -= OnTabbedPagePropertyChanged;
            }

            PopulateChildren(Element);
            for (int i = 0; i < _bottomBar.Items.Count(); i++)
            {
                AddTabBadge(i);
            }

            // PopulateChildren has already shown tab 0, so only a current page at a later position
            // needs loading again. A current page that is no longer a child gives -1, and tab 0
            // stays shown.
            var currentIndex = Element.Children.IndexOf(current);
            if (currentIndex > 0)
            {
                LoadPageContent(currentIndex);
            }
        }

        /// <summary>
        /// Runs as async void from the ChildAdded event. After the short delay, the added element
        /// may already be removed or the renderer cleared, so both are checked before rebuilding.
        /// </summary>
        private async void OnTabAdded(object sender, ElementEventArgs e)
        {
            await Task.Delay(DeleayBeforeTabAdded);

            if (!(e.Element is Page page))
            {
                return;
            }

            if (Element == null || !Element.Children.Contains(page))
            {
                return;
            }

            RebuildBottomBar();
        }
    }
}
