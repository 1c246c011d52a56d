/*
 * A Grid view for choosing participants: it gets a carousel page item through a bindable property
 * and passes checkbox, row-tap, search-text and back events to the AddParticipantsPageViewModel it
 * takes from its binding context. That view model must arrive as binding context before the
 * carousel's context does, because later context changes forward the current page item to it.
 * "Weiter" taps go to whichever group carousel view model is the page item's parent binding
 * context. Header and search-bar visibility are switched inside the view.
 */
using ImageCircle.Forms.Plugin.Abstractions;
using One.ViewModels;
using Prism.Mvvm;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Mitaro3Toolkit;

namespace One.Views 
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddParticipantsPage : Grid
    {
        /// <summary>
        /// The property has no default value and no change callback, so the page item only reaches
        /// the view model through OnBindingContextChanged.
        /// </summary>
        public static readonly BindableProperty PageItemProperty = BindableProperty.Create(nameof(PageItem), typeof(GroupCarouselViewPageItem), typeof(AddParticipantsPage));

        /// <summary>
        /// Hält die zuletzt übergebene CarouselViewPageItem
        /// </summary>
        private GroupCarouselViewPageItem _carouselViewPageItem;

        /// <summary>
        /// Hält das AddParticipantsPageViewModel
        /// </summary>
        private AddParticipantsPageViewModel _addParticipantsPageViewModel;

        /// <summary>
        /// Speichert den CarouselViewPageItem parameter
        /// </summary>
        public GroupCarouselViewPageItem PageItem
        {
            get { return (GroupCarouselViewPageItem)GetValue(PageItemProperty); }
            set
            {
                // Assigning an item that equals the current one by object.Equals skips both
                // SetValue and the change notification.
                if (object.Equals(PageItem, value)) return;

                SetValue(PageItemProperty, value);
                OnPropertyChanged(nameof(this.PageItem));
            }
        }
        
        /// <summary>
        /// Getter der gruppenübergreifenden AllgemeinCarouselPageViewModel
        /// </summary>
        /// <returns>AllgemeinCarouselPageViewModel</returns>
        private GroupAllgemeinCarouselPageViewModel getGroupAllgemeinCarouselPageViewModel()
        {
            // The check compares exact types, so a subclass gives null, as does a null PageItem or
            // parent context.
            if(PageItem?.ParentBindingContext?.GetType() == typeof(GroupAllgemeinCarouselPageViewModel))
                return (PageItem?.ParentBindingContext as GroupAllgemeinCarouselPageViewModel);            

            return null;
        }

        /// <summary>
        /// Getter der gruppenübergreifenden UebergabebuchCarouselPageViewModel
        /// </summary>
        /// <returns>UebergabebuchCarouselPageViewModel</returns>
        private GroupUebergabebuchCarouselPageViewModel getGroupUebergabebuchCarouselPageViewModel()
        {
            if(PageItem?.ParentBindingContext?.GetType() == typeof(GroupUebergabebuchCarouselPageViewModel))
                return (PageItem?.ParentBindingContext as GroupUebergabebuchCarouselPageViewModel);

            return null;
        }

        /// <summary>
        /// Wird bei jeder Änderung des BindingContext gefeuert
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // The cached item is the one forwarded to the view model in the branch below.
            _carouselViewPageItem = PageItem;

            // Only an AddParticipantsPageViewModel context is stored; any other context is taken
            // as the carousel's context and forwards the current PageItem to the view model kept
            // from an earlier change. So the view model must be set first.
            if(BindingContext?.GetType() == typeof(AddParticipantsPageViewModel))           
                _addParticipantsPageViewModel = (BindingContext as AddParticipantsPageViewModel);
            else
            {
                if(_carouselViewPageItem != null)
                   _addParticipantsPageViewModel.OnPageItemChanged(_carouselViewPageItem);

            }
        }

        public AddParticipantsPage()
        {
            InitializeComponent();

            // Hides the navigation bar while this view is shown inside a NavigationPage.
            NavigationPage.SetHasNavigationBar(this, false);

        }
        
        void Handle_OnCheckedToggled(object sender, System.EventArgs e)
        {
            try
            {

                var oneCheckbox = sender as OneCheckbox;

                var user = oneCheckbox.BindingContext as UserDto; 

                // The row whose status equals "alleListElement" passes its checked state to
                // OnAlleToggled; every other row hands its UserDto to OnUserTapped.
                if(user.status == "alleListElement")
                {
                    _addParticipantsPageViewModel.OnAlleToggled(oneCheckbox.IsChecked);
                }
                else 
                {
                    _addParticipantsPageViewModel.OnUserTapped(user);
                }
               

            }
            catch { }


        }

        void Handle_OnUserTapped(object sender, System.EventArgs e)
        {
            var user = (sender as Grid).BindingContext as UserDto;
            // The flag is flipped before the view model is called, so a row that was false passes
            // true to OnAlleToggled.
            user.isSelected = !user.isSelected;


            if(user.status == "alleListElement")
            {
                _addParticipantsPageViewModel.OnAlleToggled(user.isSelected);
            }
            else 
            {
                _addParticipantsPageViewModel.OnUserTapped(user);
            }

        }
        void Handle_TextChanged(System.Object sender, Xamarin.Forms.TextChangedEventArgs e)
        {            
            // Every text change is forwarded as the raw new text, including an empty string when
            // the field is cleared.
            _addParticipantsPageViewModel.OnTextChanged(e.NewTextValue);
        }

        void Handle_Tapped(object sender, System.EventArgs e)
        {
            // Moves the Uebergabebuch carousel back to its first position, 0.
            getGroupUebergabebuchCarouselPageViewModel().Position = 0;
        }

        void Handle_BackTapped(object sender, System.EventArgs e)
        {
            _addParticipantsPageViewModel.OnBackClicked();
        }

        void Handle_SearchTapped(object sender, System.EventArgs e)
        {
            // Search mode swaps the header for the search bar; Handle_AbbrechenTapped reverses
            // this.
            gridPageHeader.IsVisible = false;
            gridSearchBar.IsVisible = true;
        }

        void Handle_WeiterTapped(System.Object sender, System.EventArgs e)
        {
           // The Allgemein view model takes precedence; if neither parent type matches, the tap
           // has no effect.
           var allgemeinCarouselPageViewModel = getGroupAllgemeinCarouselPageViewModel();
           if(allgemeinCarouselPageViewModel != null)
                allgemeinCarouselPageViewModel.WeiterCommand.Execute();
           else
           {
                var uebergabebuchCarouselPageViewModel = getGroupUebergabebuchCarouselPageViewModel();
                if (uebergabebuchCarouselPageViewModel != null)
                    uebergabebuchCarouselPageViewModel.WeiterCommand.Execute();
           }
        }

        void Handle_AbbrechenTapped(object sender, System.EventArgs e)
        {
            // Only visibility is restored here; neither the search text nor the view model's
            // filter is reset.
            gridSearchBar.IsVisible = false;
            gridPageHeader.IsVisible = true;
        }
    }
}
