// Stands in for the phone's screen and touch: the Android renderers that draw the page on top and turn a touch into
// a click, a tap, a selected row or typed text. Here the screen is plain text and a touch is a command.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace One.Host
{
    /// <summary>
    /// Render prints the page on top: its title, tabs, toolbar and each visible label, entry, button, image, icon
    /// and list row with its x:Name and text, then an open dialog and the platform's messages. Execute runs one
    /// command: type, set, enter, tap, swipe, back, sleep, resume, answer.
    /// </summary>
    public sealed class Screen
    {
        static readonly MethodInfo s_nameOf = typeof(NameScope).GetMethod("NameOf", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        readonly HostPlatform _host;
        readonly ConditionalWeakTable<ItemsView, Dictionary<object, View>> _itemViews = new ConditionalWeakTable<ItemsView, Dictionary<object, View>>();

        internal Screen(HostPlatform host)
        {
            _host = host;
        }

        public const string Commands = "commands: type <name> <text> | set <name> <address, date or time> | enter <name> | tap <name or text> | swipe <row> <action> | back | sleep | resume | answer <button> | quit";

        #region Render

        /// <summary>The text of the screen as it is now.</summary>
        public string Render()
        {
            return _host.Invoke(() => Format(Snapshot()));
        }

        /// <summary>Everything visible on the page on top, in screen order.</summary>
        public IReadOnlyList<ScreenItem> Items()
        {
            return _host.Invoke(() => Snapshot().Items);
        }

        string Format(ScreenSnapshot snapshot)
        {
            var text = new StringBuilder();
            if (_host.IsSleeping)
            {
                text.AppendLine("(the app is in the background; resume brings it back)");
                return text.ToString();
            }
            foreach (ScreenItem item in snapshot.Items)
            {
                text.Append(' ', item.Depth * 2).AppendLine(item.ToString());
            }
            HostDialog dialog = _host.PendingDialog;
            if (dialog != null)
            {
                text.Append(dialog.Kind);
                if (!string.IsNullOrEmpty(dialog.Title))
                {
                    text.Append(' ').Append(Quote(dialog.Title));
                }
                if (!string.IsNullOrEmpty(dialog.Message))
                {
                    text.Append(' ').Append(Quote(dialog.Message));
                }
                text.Append(" buttons");
                foreach (string button in dialog.Buttons)
                {
                    text.Append(' ').Append(Quote(button));
                }
                text.AppendLine();
            }
            foreach (string message in _host.Messages)
            {
                text.Append("message ").AppendLine(message);
            }
            return text.ToString();
        }

        ScreenSnapshot Snapshot()
        {
            var snapshot = new ScreenSnapshot();
            IReadOnlyList<Page> pages = _host.ShownPages();
            if (pages.Count == 0)
            {
                snapshot.Add(new ScreenItem("page", null, "(none)", 0, null));
                return snapshot;
            }
            Page leaf = pages[pages.Count - 1];
            string chain = string.Join(" > ", pages.Select(p => p.GetType().Name));
            snapshot.Add(new ScreenItem("page", chain, leaf.Title, 0, leaf));
            foreach (Page page in pages)
            {
                snapshot.RegisterFields(page);
                if (page is MultiPage<Page> multiPage)
                {
                    foreach (Page tab in multiPage.Children)
                    {
                        string title = tab.Title;
                        if (string.IsNullOrEmpty(title) && tab is NavigationPage tabNavigation)
                        {
                            title = tabNavigation.RootPage?.Title;
                        }
                        var item = new ScreenItem("tab", null, title, 0, tab) { TabOf = multiPage };
                        if (tab == multiPage.CurrentPage)
                        {
                            item.Notes.Add("selected");
                        }
                        string badge = TabBadge(tab);
                        if (!string.IsNullOrEmpty(badge))
                        {
                            item.Notes.Add("badge " + Quote(badge));
                        }
                        snapshot.Add(item);
                    }
                }
            }
            foreach (Page page in pages)
            {
                foreach (ToolbarItem toolbarItem in page.ToolbarItems)
                {
                    snapshot.Add(new ScreenItem("toolbar", snapshot.NameOf(toolbarItem), toolbarItem.Text ?? ImageText(toolbarItem.IconImageSource), 0, toolbarItem));
                }
            }
            foreach (Page page in pages)
            {
                if (page.IsBusy)
                {
                    snapshot.Add(new ScreenItem("busy", null, null, 0, page));
                    break;
                }
            }
            Walk(snapshot, leaf, 0);
            return snapshot;
        }

        /// <summary>The app's TabBadge.BadgeText attached property, found by name; null if the app has none.</summary>
        static readonly Lazy<BindableProperty> s_badgeText = new Lazy<BindableProperty>(() =>
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.IsDynamic ? null : assembly.GetType("One.TabBadge", false);
                if (type?.GetField("BadgeTextProperty", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) is BindableProperty property)
                {
                    return property;
                }
            }
            return null;
        });

        /// <summary>The badge of a tab, set on the tab or on the root page of its NavigationPage.</summary>
        static string TabBadge(Page tab)
        {
            BindableProperty badgeText = s_badgeText.Value;
            if (badgeText == null)
            {
                return null;
            }
            foreach (Page page in new[] { tab, (tab as NavigationPage)?.RootPage })
            {
                if (page?.GetValue(badgeText) is string badge && badge.Length > 0)
                {
                    return badge;
                }
            }
            return null;
        }

        void Walk(ScreenSnapshot snapshot, Element element, int depth)
        {
            if (element is VisualElement visual && (!visual.IsVisible || visual.Opacity <= 0))
            {
                return;
            }
            snapshot.RegisterFields(element);
            string name = snapshot.NameOf(element);
            switch (element)
            {
                case ContentPage page:
                    if (page.Content != null)
                    {
                        Walk(snapshot, page.Content, depth);
                    }
                    return;
                case Page _:
                    return;
                case Label label:
                    snapshot.Add(Leaf("label", name, LabelText(label), depth, label));
                    return;
                case Entry entry:
                    snapshot.Add(InputItem("entry", name, entry.Text, entry.Placeholder, entry.IsPassword, depth, entry));
                    return;
                case Editor editor:
                    snapshot.Add(InputItem("editor", name, editor.Text, editor.Placeholder, false, depth, editor));
                    return;
                case SearchBar searchBar:
                    snapshot.Add(InputItem("search", name, searchBar.Text, searchBar.Placeholder, false, depth, searchBar));
                    return;
                case Button button:
                    snapshot.Add(Leaf("button", name, button.Text ?? ImageText(button.ImageSource), depth, button));
                    return;
                case ImageButton imageButton:
                    snapshot.Add(Leaf("button", name, ImageText(imageButton.Source), depth, imageButton));
                    return;
                case Image image:
                    snapshot.Add(Leaf(IsIcon(image) ? "icon" : "image", name, ImageText(image.Source), depth, image));
                    return;
                case Switch toggle:
                    snapshot.Add(Leaf("switch", name, toggle.IsToggled ? "on" : "off", depth, toggle));
                    return;
                case CheckBox checkBox:
                    snapshot.Add(Leaf("checkbox", name, checkBox.IsChecked ? "checked" : "unchecked", depth, checkBox));
                    return;
                case ActivityIndicator indicator:
                    if (indicator.IsRunning)
                    {
                        snapshot.Add(Leaf("activity", name, null, depth, indicator));
                    }
                    return;
                case Picker picker:
                    snapshot.Add(Leaf("picker", name, picker.SelectedItem != null ? picker.ItemDisplayBinding == null ? picker.SelectedItem.ToString() : picker.Items.ElementAtOrDefault(picker.SelectedIndex) : picker.Title, depth, picker));
                    return;
                case DatePicker datePicker:
                    snapshot.Add(Leaf("date", name, datePicker.Date.ToString(string.IsNullOrEmpty(datePicker.Format) ? "d" : datePicker.Format, CultureInfo.CurrentCulture), depth, datePicker));
                    return;
                case TimePicker timePicker:
                    snapshot.Add(Leaf("time", name, DateTime.Today.Add(timePicker.Time).ToString(string.IsNullOrEmpty(timePicker.Format) ? "t" : timePicker.Format, CultureInfo.CurrentCulture), depth, timePicker));
                    return;
                case WebView webView:
                    snapshot.Add(Leaf("web", name, (webView.Source as UrlWebViewSource)?.Url, depth, webView));
                    return;
                case BoxView _:
                    return;
                case ListView listView:
                    WalkListView(snapshot, listView, name, depth);
                    return;
                case Xamarin.Forms.CarouselView carouselView:
                    WalkCarousel(snapshot, carouselView, name, depth);
                    return;
                case ItemsView itemsView:
                    WalkItemsView(snapshot, itemsView, name, depth);
                    return;
            }
            if (IsIcon(element))
            {
                ScreenItem icon = Leaf("icon", name, ImageText(SourceOf(element)), depth, element);
                // The icon's colour (the toolkit's Foreground), where it has one.
                if (element.GetType().GetProperty("Foreground")?.GetValue(element) is Color tint && tint != Color.Default)
                {
                    icon.Notes.Add("tint " + (tint.A < 1 ? tint.ToHex() : "#" + tint.ToHex().Substring(3)));
                }
                snapshot.Add(icon);
                return;
            }
            if (IsImage(element))
            {
                snapshot.Add(Leaf("image", name, ImageText(SourceOf(element)), depth, element));
                return;
            }
            if (name != null && element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any())
            {
                snapshot.Add(Leaf("area", name, null, depth, element));
            }
            foreach (Element child in ((IElementController)element).LogicalChildren.ToList())
            {
                Walk(snapshot, child, depth);
            }
        }

        void WalkListView(ScreenSnapshot snapshot, ListView listView, string name, int depth)
        {
            // Every row of the list is walked and printed, including rows that would be scrolled
            // out of sight. The Android list draws only the rows that fit on the screen, and
            // nothing here scrolls.
            ITemplatedItemsList<Cell> cells = ((ITemplatedItemsView<Cell>)listView).TemplatedItems;
            snapshot.Add(Leaf("list", name, null, depth, listView));
            // A header view (a title, icons) is drawn above the rows, a footer view below them.
            var headerView = listView.Header as Element;
            var footer = listView.Footer as Element;
            if (headerView != null)
            {
                Walk(snapshot, headerView, depth + 1);
            }
            foreach (Element child in ((IElementController)listView).LogicalChildren.ToList())
            {
                if (child != footer && child != headerView)
                {
                    Walk(snapshot, child, depth + 1);
                }
            }
            if (listView.IsGroupingEnabled)
            {
                for (int group = 0; group < cells.Count; group++)
                {
                    ITemplatedItemsList<Cell> groupCells = cells.GetGroup(group);
                    Cell header = groupCells.HeaderContent;
                    if (header != null)
                    {
                        var headerItem = new ScreenItem("group", null, null, depth + 1, header);
                        snapshot.Add(headerItem);
                        snapshot.Rows[header] = new RowPlace(listView, group, -1);
                        WalkCell(snapshot, header, depth + 2);
                    }
                    for (int index = 0; index < groupCells.Count; index++)
                    {
                        AddRow(snapshot, listView, groupCells[index], group, index, depth + 1);
                    }
                }
            }
            else
            {
                for (int index = 0; index < cells.Count; index++)
                {
                    AddRow(snapshot, listView, cells[index], -1, index, depth + 1);
                }
            }
            if (footer != null)
            {
                Walk(snapshot, footer, depth + 1);
            }
        }

        void AddRow(ScreenSnapshot snapshot, ListView listView, Cell cell, int group, int index, int depth)
        {
            var row = new ScreenItem("row", null, (++snapshot.RowCount).ToString(CultureInfo.InvariantCulture), depth, cell);
            // A chat bubble's side: the app's own messages are drawn by its Right... cells, the others' by its Left... cells.
            if (cell.GetType().Name.StartsWith("Right", StringComparison.Ordinal))
            {
                row.Notes.Add("right");
            }
            else if (cell.GetType().Name.StartsWith("Left", StringComparison.Ordinal))
            {
                row.Notes.Add("left");
            }
            if (listView.SelectionMode != ListViewSelectionMode.None && listView.SelectedItem != null && Equals(listView.SelectedItem, cell.BindingContext))
            {
                row.Notes.Add("selected");
            }
            if (cell.HasContextActions)
            {
                row.Notes.Add("actions " + string.Join(" ", cell.ContextActions.Select(a => Quote(a.Text))));
            }
            snapshot.Add(row);
            snapshot.Rows[cell] = new RowPlace(listView, group, index);
            WalkCell(snapshot, cell, depth + 1);
        }

        void WalkCell(ScreenSnapshot snapshot, Cell cell, int depth)
        {
            snapshot.RegisterFields(cell);
            switch (cell)
            {
                case ViewCell viewCell:
                    if (viewCell.View != null)
                    {
                        Walk(snapshot, viewCell.View, depth);
                    }
                    break;
                case ImageCell imageCell:
                    snapshot.Add(Leaf("image", null, ImageText(imageCell.ImageSource), depth, imageCell));
                    snapshot.Add(Leaf("label", null, imageCell.Text, depth, imageCell));
                    if (!string.IsNullOrEmpty(imageCell.Detail))
                    {
                        snapshot.Add(Leaf("label", null, imageCell.Detail, depth, imageCell));
                    }
                    break;
                case TextCell textCell:
                    snapshot.Add(Leaf("label", null, textCell.Text, depth, textCell));
                    if (!string.IsNullOrEmpty(textCell.Detail))
                    {
                        snapshot.Add(Leaf("label", null, textCell.Detail, depth, textCell));
                    }
                    break;
                case SwitchCell switchCell:
                    snapshot.Add(Leaf("switch", null, switchCell.Text + ": " + (switchCell.On ? "on" : "off"), depth, switchCell));
                    break;
                case EntryCell entryCell:
                    snapshot.Add(InputItem("entry", null, entryCell.Text, entryCell.Placeholder, false, depth, entryCell));
                    break;
            }
        }

        void WalkItemsView(ScreenSnapshot snapshot, ItemsView itemsView, string name, int depth)
        {
            snapshot.Add(Leaf("list", name, null, depth, itemsView));
            List<object> items = ItemsOf(itemsView);
            if (items.Count == 0)
            {
                WalkEmptyView(snapshot, itemsView, depth + 1);
                return;
            }
            foreach (object item in items)
            {
                View view = ItemView(itemsView, item);
                var row = new ScreenItem("row", null, (++snapshot.RowCount).ToString(CultureInfo.InvariantCulture), depth + 1, view);
                snapshot.Add(row);
                snapshot.Rows[view] = new RowPlace(itemsView, item);
                Walk(snapshot, view, depth + 2);
            }
        }

        /// <summary>A carousel shows the item at its position.</summary>
        void WalkCarousel(ScreenSnapshot snapshot, Xamarin.Forms.CarouselView carouselView, string name, int depth)
        {
            List<object> items = ItemsOf(carouselView);
            snapshot.Add(Leaf("carousel", name, items.Count == 0 ? null : (carouselView.Position + 1) + "/" + items.Count, depth, carouselView));
            if (items.Count == 0)
            {
                WalkEmptyView(snapshot, carouselView, depth + 1);
                return;
            }
            // Only the item at Position is printed, clamped into the list's range. On Android, a
            // carousel with PeekAreaInsets also draws the edges of its neighbours. The swipe
            // command here runs a row's context action and never turns the carousel.
            object current = items[Math.Max(0, Math.Min(carouselView.Position, items.Count - 1))];
            Walk(snapshot, ItemView(carouselView, current), depth + 1);
        }

        void WalkEmptyView(ScreenSnapshot snapshot, ItemsView itemsView, int depth)
        {
            if (itemsView.EmptyView is View emptyView)
            {
                emptyView.Parent ??= itemsView;
                Walk(snapshot, emptyView, depth);
            }
            else if (itemsView.EmptyView != null)
            {
                snapshot.Add(Leaf("label", null, itemsView.EmptyView.ToString(), depth, itemsView));
            }
        }

        static List<object> ItemsOf(ItemsView itemsView)
        {
            var items = new List<object>();
            if (itemsView.ItemsSource != null)
            {
                foreach (object item in itemsView.ItemsSource)
                {
                    items.Add(item);
                }
            }
            return items;
        }

        /// <summary>The view of one item, made from the item template as the renderer does, and kept while the item is there.</summary>
        View ItemView(ItemsView itemsView, object item)
        {
            // Every item gets its own view, which stays with that item, and this code sets that
            // view's BindingContext just once. Android's RecyclerView realizes views only for the
            // items in sight. It rebinds a view that scrolls off to another item.
            Dictionary<object, View> views = _itemViews.GetOrCreateValue(itemsView);
            if (views.TryGetValue(item, out View view))
            {
                return view;
            }
            DataTemplate template = itemsView.ItemTemplate;
            if (template is DataTemplateSelector selector)
            {
                template = selector.SelectTemplate(item, itemsView);
            }
            object content = template?.CreateContent();
            view = content as View ?? (content as ViewCell)?.View ?? new Label { Text = item?.ToString() };
            view.BindingContext = item;
            view.Parent = itemsView;
            views[item] = view;
            return view;
        }

        static ScreenItem Leaf(string kind, string name, string text, int depth, object element)
        {
            var item = new ScreenItem(kind, name, text, depth, element);
            if (element is VisualElement visual && !visual.IsEnabled)
            {
                item.Notes.Add("disabled");
            }
            // Drawn at the opacity of the element and the views around it (e.g. an unsent message's bubble).
            double opacity = 1;
            for (Element around = element as Element; around != null && !(around is Page); around = around.Parent)
            {
                opacity *= (around as VisualElement)?.Opacity ?? 1;
            }
            if (opacity < 1)
            {
                item.Notes.Add("opacity " + opacity.ToString("0.##", CultureInfo.InvariantCulture));
            }
            return item;
        }

        static ScreenItem InputItem(string kind, string name, string text, string placeholder, bool isPassword, int depth, object element)
        {
            // A password field shows dots.
            ScreenItem item = Leaf(kind, name, isPassword && !string.IsNullOrEmpty(text) ? new string('•', text.Length) : text ?? "", depth, element);
            if (!string.IsNullOrEmpty(placeholder))
            {
                item.Notes.Add("placeholder " + Quote(placeholder));
            }
            return item;
        }

        static string LabelText(Label label)
        {
            if (label.FormattedText != null && label.FormattedText.Spans.Count > 0)
            {
                return string.Concat(label.FormattedText.Spans.Select(s => s.Text));
            }
            return label.Text;
        }

        /// <summary>Icons are the toolkit's IconView (named so); other image controls show their source too.</summary>
        static bool IsIcon(object element)
        {
            for (Type type = element.GetType(); type != null && type != typeof(View); type = type.BaseType)
            {
                if (type.Name == "IconView")
                {
                    return true;
                }
            }
            return false;
        }

        static bool IsImage(object element)
        {
            return element is View && !(element is Layout) && SourceProperty(element) != null;
        }

        static PropertyInfo SourceProperty(object element)
        {
            PropertyInfo property = element.GetType().GetProperty("Source", BindingFlags.Public | BindingFlags.Instance);
            return property != null && (typeof(ImageSource).IsAssignableFrom(property.PropertyType) || property.PropertyType == typeof(string)) ? property : null;
        }

        static object SourceOf(object element)
        {
            return SourceProperty(element)?.GetValue(element);
        }

        static string ImageText(object source)
        {
            switch (source)
            {
                case null:
                    return null;
                case string text:
                    return text;
                case FileImageSource file:
                    return file.File;
                case UriImageSource uri:
                    return uri.Uri?.ToString();
                case FontImageSource font:
                    return font.Glyph;
                case StreamImageSource _:
                    return "(stream)";
                default:
                    return source.ToString();
            }
        }

        internal static string Quote(string text)
        {
            return "\"" + (text ?? "").Replace("\r", "").Replace("\n", "\\n") + "\"";
        }

        #endregion

        #region Execute

        /// <summary>
        /// Runs one command as a touch on the phone. Returns "" when done, otherwise why it could not be done.
        /// </summary>
        public string Execute(string command)
        {
            command = (command ?? "").Trim();
            int space = command.IndexOf(' ');
            string verb = (space < 0 ? command : command.Substring(0, space)).ToLowerInvariant();
            string rest = space < 0 ? "" : command.Substring(space + 1).Trim();
            if (verb.Length == 0)
            {
                return "";
            }
            _host.ClearMessages();
            switch (verb)
            {
                case "quit":
                case "help":
                    return verb == "help" ? Commands : "";
                case "sleep":
                    _host.Sleep();
                    return "";
                case "resume":
                    _host.Resume();
                    return "";
            }
            if (_host.IsSleeping)
            {
                return "the app is in the background: resume first";
            }
            switch (verb)
            {
                case "back":
                    _host.Back();
                    return "";
                case "answer":
                    if (_host.PendingDialog == null)
                    {
                        return "no dialog is open";
                    }
                    return _host.Answer(Unquote(rest)) ? "" : "the dialog has no button " + Quote(Unquote(rest));
            }
            if (_host.PendingDialog != null)
            {
                return "a dialog is open: answer it or go back";
            }
            switch (verb)
            {
                case "tap":
                    return _host.Invoke(() => Tap(Unquote(rest)));
                case "type":
                case "set":
                {
                    // The target is one word or a quoted text; the rest of the line is typed (or set).
                    int split = rest.StartsWith("\"", StringComparison.Ordinal) ? rest.IndexOf('"', 1) + 1 : rest.IndexOf(' ');
                    if (split <= 0)
                    {
                        split = rest.Length;
                    }
                    string target = Unquote(rest.Substring(0, split));
                    string text = Unquote(rest.Substring(split));
                    return _host.Invoke(() => verb == "type" ? Type(target, text) : Set(target, text));
                }
                case "enter":
                    return _host.Invoke(() => Enter(Unquote(rest)));
                case "swipe":
                {
                    List<string> words = Words(rest);
                    if (words.Count != 2)
                    {
                        return "swipe <row> <action> (quote a text with spaces)";
                    }
                    return _host.Invoke(() => Swipe(words[0], words[1]));
                }
                default:
                    return "unknown command " + Quote(verb) + "; " + Commands;
            }
        }

        /// <summary>Finds what the words name on the screen: an x:Name first, then a text, then a row number.</summary>
        static ScreenItem Find(ScreenSnapshot snapshot, string target, Func<ScreenItem, bool> accept = null)
        {
            IEnumerable<ScreenItem> candidates = snapshot.Items.Where(i => i.Kind != "page" && (accept == null || accept(i)));
            return candidates.FirstOrDefault(i => i.Name == target)
                ?? candidates.FirstOrDefault(i => i.Kind != "row" && i.Text == target)
                ?? candidates.FirstOrDefault(i => i.Kind != "row" && string.Equals(i.Text?.Trim(), target.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? candidates.FirstOrDefault(i => i.Kind == "row" && i.Text == target);
        }

        string Tap(string target)
        {
            ScreenSnapshot snapshot = Snapshot();
            ScreenItem item = Find(snapshot, target);
            if (item == null)
            {
                return "nothing on the screen is named or reads " + Quote(target);
            }
            switch (item.Element)
            {
                case ToolbarItem toolbarItem:
                    ((IMenuItemController)toolbarItem).Activate();
                    return "";
                case Page tab when item.TabOf != null:
                    item.TabOf.CurrentPage = tab;
                    return "";
            }
            // The touch goes to the innermost element that takes it, as on Android: a button, a switch, a tap
            // gesture, then the list row around it.
            for (object element = item.Element; element != null && !(element is Page); element = (element as Element)?.Parent)
            {
                // Entry, Editor, Picker, DatePicker and TimePicker are not among the views that
                // take a tap here. A tap on one passes to a tappable view around it, or ends with
                // "does not take a tap". On Android, the same tap opens the picker's dialog or
                // focuses the field and raises Focused.
                bool takesTap = element is Button || element is ImageButton || element is Switch || element is CheckBox || element is SwitchCell
                    || snapshot.Rows.ContainsKey(element)
                    || element is View tappable && tappable.GestureRecognizers.OfType<TapGestureRecognizer>().Any(t => t.NumberOfTapsRequired <= 1);
                if (!takesTap)
                {
                    // A touch the view does not take falls through to a view drawn beneath it in the same grid cells
                    // (e.g. a label over a tappable gradient).
                    View beneath = element is View top && top.Parent is Grid grid
                        ? grid.Children.TakeWhile(c => c != top).Reverse().FirstOrDefault(c => c.IsVisible && Overlap(c, top)
                            && c.GestureRecognizers.OfType<TapGestureRecognizer>().Any(t => t.NumberOfTapsRequired <= 1))
                        : null;
                    if (beneath == null)
                    {
                        continue;
                    }
                    element = beneath;
                }
                if (element is VisualElement visual && !visual.IsEnabled || element is Cell disabledCell && !disabledCell.IsEnabled)
                {
                    return Quote(target) + " is disabled";
                }
                switch (element)
                {
                    case Button button:
                        ((IButtonController)button).SendPressed();
                        ((IButtonController)button).SendReleased();
                        ((IButtonController)button).SendClicked();
                        return "";
                    case ImageButton imageButton:
                        ((IButtonController)imageButton).SendPressed();
                        ((IButtonController)imageButton).SendReleased();
                        ((IButtonController)imageButton).SendClicked();
                        return "";
                    case Switch toggle:
                        ((IElementController)toggle).SetValueFromRenderer(Switch.IsToggledProperty, !toggle.IsToggled);
                        return "";
                    // A checkbox that handles its own tap (the toolkit's OneCheckbox) gets it below.
                    case CheckBox checkBox when !checkBox.GestureRecognizers.OfType<TapGestureRecognizer>().Any():
                        ((IElementController)checkBox).SetValueFromRenderer(CheckBox.IsCheckedProperty, !checkBox.IsChecked);
                        return "";
                    case SwitchCell switchCell:
                        switchCell.On = !switchCell.On;
                        return "";
                }
                if (element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any(t => t.NumberOfTapsRequired <= 1))
                {
                    foreach (TapGestureRecognizer tap in view.GestureRecognizers.OfType<TapGestureRecognizer>().Where(t => t.NumberOfTapsRequired <= 1).ToList())
                    {
                        tap.SendTapped(view);
                    }
                    return "";
                }
                return TapRow(snapshot.Rows[element], element);
            }
            return Quote(target) + " does not take a tap";
        }

        /// <summary>
        /// Only the row and column indexes and spans of two children of one Grid are compared. So
        /// two views in the same cell always overlap, and margins, sizes and translations count for
        /// nothing. Android instead hits a view by whether the touched point lies within its drawn
        /// bounds.
        /// </summary>
        static bool Overlap(View a, View b)
        {
            return Grid.GetRow(a) < Grid.GetRow(b) + Grid.GetRowSpan(b) && Grid.GetRow(b) < Grid.GetRow(a) + Grid.GetRowSpan(a)
                && Grid.GetColumn(a) < Grid.GetColumn(b) + Grid.GetColumnSpan(b) && Grid.GetColumn(b) < Grid.GetColumn(a) + Grid.GetColumnSpan(a);
        }

        /// <summary>A tapped row: the ListView selects and reports it (NotifyRowTapped), a CollectionView selects its item.</summary>
        static string TapRow(RowPlace place, object element)
        {
            if (place.ListView != null)
            {
                if (place.Index < 0)
                {
                    return "a group header does not take a tap";
                }
                var cell = (Cell)element;
                if (place.ListView.IsGroupingEnabled)
                {
                    place.ListView.NotifyRowTapped(place.Group, place.Index, cell);
                }
                else
                {
                    place.ListView.NotifyRowTapped(place.Index, cell);
                }
                return "";
            }
            if (place.ItemsView is SelectableItemsView selectable && selectable.SelectionMode != SelectionMode.None)
            {
                if (selectable.SelectionMode == SelectionMode.Single)
                {
                    selectable.SelectedItem = place.DataItem;
                }
                else if (!selectable.SelectedItems.Contains(place.DataItem))
                {
                    selectable.SelectedItems.Add(place.DataItem);
                }
                else
                {
                    selectable.SelectedItems.Remove(place.DataItem);
                }
                return "";
            }
            return "the row does not take a tap";
        }

        string Type(string target, string text)
        {
            ScreenSnapshot snapshot = Snapshot();
            ScreenItem item = Find(snapshot, target, i => i.Element is InputView || i.Element is EntryCell)
                ?? snapshot.Items.FirstOrDefault(i => (i.Element is InputView || i.Element is EntryCell) && i.Notes.Contains("placeholder " + Quote(target)));
            if (item == null)
            {
                return "no entry is named " + Quote(target);
            }
            if (item.Element is VisualElement visual && !visual.IsEnabled)
            {
                return Quote(target) + " is disabled";
            }
            if (item.Element is InputView inputView && inputView.IsReadOnly)
            {
                return Quote(target) + " is read-only";
            }
            // The keyboard's text reaches the control as the renderer sets it.
            var controller = (IElementController)item.Element;
            // The whole text replaces what was there in one SetValueFromRenderer, so TextChanged
            // fires at most once, with the old and the full new text. An Android keyboard changes
            // the text, and raises TextChanged, letter by letter. No Focused or Unfocused event is
            // raised around it here.
            switch (item.Element)
            {
                case Entry _:
                    controller.SetValueFromRenderer(Entry.TextProperty, text);
                    break;
                case Editor _:
                    controller.SetValueFromRenderer(Editor.TextProperty, text);
                    break;
                case SearchBar _:
                    controller.SetValueFromRenderer(SearchBar.TextProperty, text);
                    break;
                case EntryCell _:
                    controller.SetValueFromRenderer(EntryCell.TextProperty, text);
                    break;
                default:
                    return Quote(target) + " takes no text";
            }
            return "";
        }

        /// <summary>
        /// What a tapped link or a picker's dialog does: a web view is sent to the address (Navigating, then, unless
        /// cancelled, the page loads: Navigated), a date picker takes the date, a time picker the time. An unnamed one
        /// is named by its kind (web, date, time).
        /// </summary>
        string Set(string target, string value)
        {
            ScreenSnapshot snapshot = Snapshot();
            Func<ScreenItem, bool> settable = i => i.Element is WebView || i.Element is DatePicker || i.Element is TimePicker;
            ScreenItem item = Find(snapshot, target, settable) ?? snapshot.Items.FirstOrDefault(i => i.Kind == target && settable(i));
            if (item == null)
            {
                return "no web view, date or time is named " + Quote(target);
            }
            if (!((VisualElement)item.Element).IsEnabled)
            {
                return Quote(target) + " is disabled";
            }
            var controller = (IElementController)item.Element;
            switch (item.Element)
            {
                case WebView webView:
                    var source = new UrlWebViewSource { Url = value };
                    var navigating = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, source, value);
                    ((IWebViewController)webView).SendNavigating(navigating);
                    // A widget's web view also tells the page that starts loading, as its Android renderer does.
                    (webView as WidgetWebView)?.OnNavigating(new CookieNavigationEventArgs { Url = value });
                    if (!navigating.Cancel)
                    {
                        // No page is fetched. Once Navigating is not cancelled, the source is set
                        // and Navigated reports Success for any address. The Android web view
                        // actually loads the address and reports a failure when it cannot.
                        controller.SetValueFromRenderer(WebView.SourceProperty, source);
                        ((IWebViewController)webView).SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, source, value, WebNavigationResult.Success));
                    }
                    return "";
                case DatePicker _ when DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.None, out DateTime date):
                    controller.SetValueFromRenderer(DatePicker.DateProperty, date.Date);
                    return "";
                case TimePicker _ when TimeSpan.TryParse(value, CultureInfo.CurrentCulture, out TimeSpan time):
                    controller.SetValueFromRenderer(TimePicker.TimeProperty, time);
                    return "";
            }
            return Quote(value) + " is no " + item.Kind;
        }

        /// <summary>The keyboard's enter key: Completed of an entry, the search of a search bar.</summary>
        string Enter(string target)
        {
            ScreenSnapshot snapshot = Snapshot();
            ScreenItem item = Find(snapshot, target, i => i.Element is Entry || i.Element is SearchBar || i.Element is EntryCell);
            switch (item?.Element)
            {
                case Entry entry:
                    ((IEntryController)entry).SendCompleted();
                    return "";
                case SearchBar searchBar:
                    ((ISearchBarController)searchBar).OnSearchButtonPressed();
                    return "";
                case EntryCell entryCell:
                    ((IEntryCellController)entryCell).SendCompleted();
                    return "";
                default:
                    return "no entry is named " + Quote(target);
            }
        }

        /// <summary>A row's context action (long press on Android): the menu item's command and Clicked.</summary>
        string Swipe(string rowTarget, string action)
        {
            ScreenSnapshot snapshot = Snapshot();
            ScreenItem item = Find(snapshot, rowTarget);
            if (item == null)
            {
                return "nothing on the screen is named or reads " + Quote(rowTarget);
            }
            Cell cell = null;
            for (object element = item.Element; cell == null && element != null && !(element is Page); element = (element as Element)?.Parent)
            {
                cell = element as Cell;
            }
            if (cell == null || !cell.HasContextActions)
            {
                return "the row of " + Quote(rowTarget) + " has no actions";
            }
            MenuItem menuItem = cell.ContextActions.FirstOrDefault(a => a.Text == action)
                ?? cell.ContextActions.FirstOrDefault(a => string.Equals(a.Text, action, StringComparison.OrdinalIgnoreCase));
            if (menuItem == null)
            {
                return "the row has no action " + Quote(action);
            }
            if (!menuItem.IsEnabled)
            {
                return "the action " + Quote(action) + " is disabled";
            }
            ((IMenuItemController)menuItem).Activate();
            return "";
        }

        static string Unquote(string text)
        {
            text = text.Trim();
            if (text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"')
            {
                return text.Substring(1, text.Length - 2);
            }
            return text;
        }

        static List<string> Words(string text)
        {
            var words = new List<string>();
            int i = 0;
            while (i < text.Length)
            {
                if (char.IsWhiteSpace(text[i]))
                {
                    i++;
                    continue;
                }
                if (text[i] == '"')
                {
                    int end = text.IndexOf('"', i + 1);
                    end = end < 0 ? text.Length : end;
                    words.Add(text.Substring(i + 1, end - i - 1));
                    i = end + 1;
                }
                else
                {
                    int end = i;
                    while (end < text.Length && !char.IsWhiteSpace(text[end]))
                    {
                        end++;
                    }
                    words.Add(text.Substring(i, end - i));
                    i = end;
                }
            }
            return words;
        }

        #endregion

        #region Snapshot

        /// <summary>One walk over the screen: its items, where each row sits, and the names of the elements.</summary>
        sealed class ScreenSnapshot
        {
            readonly Dictionary<object, string> _fieldNames = new Dictionary<object, string>(ReferenceEqualityComparer.Instance);
            readonly HashSet<object> _fieldOwners = new HashSet<object>(ReferenceEqualityComparer.Instance);

            public List<ScreenItem> Items { get; } = new List<ScreenItem>();

            public Dictionary<object, RowPlace> Rows { get; } = new Dictionary<object, RowPlace>(ReferenceEqualityComparer.Instance);

            public int RowCount { get; set; }

            public void Add(ScreenItem item)
            {
                Items.Add(item);
            }

            /// <summary>
            /// The app's own pages and views keep their elements in fields (XAML names, or pages built in code);
            /// a field's name names its element where no name scope does.
            /// </summary>
            public void RegisterFields(object owner)
            {
                Type type = owner.GetType();
                if (type.Assembly == typeof(Element).Assembly || !_fieldOwners.Add(owner))
                {
                    return;
                }
                for (; type != null && type.Assembly != typeof(Element).Assembly; type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (field.Name.Contains('<') || !typeof(BindableObject).IsAssignableFrom(field.FieldType))
                        {
                            continue;
                        }
                        object value = field.GetValue(owner);
                        if (value != null && value != owner && !_fieldNames.ContainsKey(value))
                        {
                            _fieldNames[value] = field.Name;
                        }
                    }
                }
            }

            public string NameOf(object element)
            {
                if (element is BindableObject bindable && s_nameOf != null)
                {
                    for (Element scopeOwner = element as Element; scopeOwner != null; scopeOwner = scopeOwner.Parent)
                    {
                        if (NameScope.GetNameScope(scopeOwner) is NameScope scope && s_nameOf.Invoke(scope, new object[] { bindable }) is string name)
                        {
                            return name;
                        }
                    }
                }
                return _fieldNames.TryGetValue(element, out string fieldName) ? fieldName : null;
            }
        }

        sealed class RowPlace
        {
            public RowPlace(ListView listView, int group, int index)
            {
                ListView = listView;
                Group = group;
                Index = index;
            }

            public RowPlace(ItemsView itemsView, object dataItem)
            {
                ItemsView = itemsView;
                DataItem = dataItem;
            }

            public ListView ListView { get; }

            public int Group { get; }

            public int Index { get; }

            public ItemsView ItemsView { get; }

            public object DataItem { get; }
        }

        #endregion
    }

    /// <summary>One line of the screen: what kind of thing it is, its x:Name, its text, and notes (disabled, placeholder, opacity, tint, a bubble's side, selected, ...).</summary>
    public sealed class ScreenItem
    {
        internal ScreenItem(string kind, string name, string text, int depth, object element)
        {
            Kind = kind;
            Name = name;
            Text = text;
            Depth = depth;
            Element = element;
        }

        /// <summary>page, tab, toolbar, busy, label, entry, editor, search, button, image, icon, switch, checkbox,
        /// activity, picker, date, time, web, area, list, carousel, group or row.</summary>
        public string Kind { get; }

        public string Name { get; }

        public string Text { get; }

        public int Depth { get; }

        public object Element { get; }

        public List<string> Notes { get; } = new List<string>();

        internal MultiPage<Page> TabOf { get; set; }

        public override string ToString()
        {
            var line = new StringBuilder(Kind);
            if (Name != null)
            {
                line.Append(' ').Append(Name);
            }
            if (Text != null)
            {
                line.Append(' ').Append(Kind == "row" ? Text : Screen.Quote(Text));
            }
            foreach (string note in Notes)
            {
                line.Append(' ').Append(note);
            }
            return line.ToString();
        }
    }
}
