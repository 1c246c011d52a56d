/*
 * Code-behind for a Xamarin.Forms grid that forwards list taps, checkbox toggles, search text and
 * back taps to a SelectPatientPageViewModel, and swaps its header for a search bar. The view model
 * is stored when the binding context becomes exactly that type. Later binding-context changes with
 * a non-null PageItem pass that item to the stored view model. The Weiter tap instead goes to the
 * parent carousel view model reached through PageItem.
 */
using One.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace One.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SelectPatientPage
        : Grid

    {
        private GroupCarouselViewPageItem _carouselViewPageItem;
        private SelectPatientPageViewModel _selectPatientPageViewModel;

        /// <summary>
        /// Bindable so XAML can supply the page item. It defaults to null and flows one way from
        /// the source.
        /// </summary>
        public static readonly BindableProperty PageItemProperty
            = BindableProperty.Create(
                nameof(PageItem),
                typeof(GroupCarouselViewPageItem),
                typeof(SelectPatientPage),
                null,
                BindingMode.OneWay);

        public GroupCarouselViewPageItem PageItem
        {
            get { return (GroupCarouselViewPageItem)GetValue(PageItemProperty); }
            set
            {
                // Assigning the same item again skips SetValue and the extra change notification.
                if (Equals(PageItem, value))
                {
                    return;
                }

                SetValue(PageItemProperty, value);
                OnPropertyChanged(nameof(PageItem));
            }
        }

        private GroupUebergabebuchCarouselPageViewModel getGroupUebergabebuchCarouselPageViewModel()
        {
            // Yields null when PageItem is unset or its parent context is another type, and the ?.
            // in Handle_WeiterTapped then does nothing.
            return PageItem?.ParentBindingContext as GroupUebergabebuchCarouselPageViewModel;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            _carouselViewPageItem = PageItem;
            // Exact type match, so a subclass would not be stored. The early return means this
            // pass doesn't also forward the page item.
            if (BindingContext?.GetType() == typeof(SelectPatientPageViewModel))
            {
                _selectPatientPageViewModel = BindingContext as SelectPatientPageViewModel;
                return;
            }
            if (_carouselViewPageItem != null)
            {
                // Uses the view model stored by an earlier binding-context change.
                _selectPatientPageViewModel.OnPageItemChanged(_carouselViewPageItem);
            }
        }

        public SelectPatientPage()
        {
            InitializeComponent();

            NavigationPage.SetHasNavigationBar(this, false);
        }

        private void Handle_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            _selectPatientPageViewModel.OnListItemSelected((KlientDto)e.Item);
        }

        private void Handle_TextChanged(object sender, TextChangedEventArgs e)
        {
            _selectPatientPageViewModel.OnTextChanged(e.NewTextValue);
        }

        private void Handle_OnCheckedToggled(object sender, System.EventArgs e)
        {
            var checkbox = sender as Mitaro3Toolkit.OneCheckbox;
            // Only a check forwards a selection; unchecking is ignored.
            if (checkbox.IsChecked)
            {
                _selectPatientPageViewModel.OnListItemSelected(checkbox.BindingContext as KlientDto);
            }
        }

        private void Handle_BackTapped(object sender, System.EventArgs e)
        {
            _selectPatientPageViewModel.OnBackClicked();
        }

        private void Handle_SearchTapped(object sender, System.EventArgs e)
        {
            // Together with Handle_AbbrechenTapped, this keeps exactly one of the header and the
            // search bar visible.
            gridPageHeader.IsVisible = false;
            gridSearchBar.IsVisible = true;
        }

        private void Handle_WeiterTapped(object sender, System.EventArgs e)
        {
            getGroupUebergabebuchCarouselPageViewModel()?.WeiterCommand.Execute();
        }

        private void Handle_AbbrechenTapped(object sender, System.EventArgs e)
        {
            gridSearchBar.IsVisible = false;
            gridPageHeader.IsVisible = true;
        }
    }
}
