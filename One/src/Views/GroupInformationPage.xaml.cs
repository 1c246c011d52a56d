/*
 * A Xamarin.Forms grid view that shows one group carousel item, held in the one-way bindable
 * PageItem property. On each binding-context change it snapshots PageItem. If the context is
 * exactly a GroupInformationPageViewModel, it caches that view model; otherwise it hands the
 * snapshot to the view model cached earlier. Tap handlers route to the item's image command, to
 * the cached view model's back action, or to the parent carousel view model's Position or
 * SaveCommand, chosen by that parent's exact runtime type.
 */
#pragma warning disable 1591, 0169, 1573, 1572

namespace One.Views {
    using System;
    
    
    [global::Xamarin.Forms.Xaml.XamlCompilation(global::Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class GroupInformationPage : global::Xamarin.Forms.Grid {
        
        /// <summary>
        /// Set only when BindingContext is exactly GroupInformationPageViewModel; later
        /// binding-context changes and back taps reuse this cached instance.
        /// </summary>
        private global::One.ViewModels.GroupInformationPageViewModel _groupInformationPageViewModel;

        /// <summary>
        /// Snapshot of PageItem taken at each binding-context change; the image tap reads this copy
        /// rather than the live property.
        /// </summary>
        private GroupCarouselViewPageItem _carouselViewPageItem;

        public static readonly global::Xamarin.Forms.BindableProperty PageItemProperty = global::Xamarin.Forms.BindableProperty.Create("PageItem", typeof(GroupCarouselViewPageItem), typeof(GroupInformationPage), null, global::Xamarin.Forms.BindingMode.OneWay);

        public GroupCarouselViewPageItem PageItem {
            get {
                return ((GroupCarouselViewPageItem)(this.GetValue(GroupInformationPage.PageItemProperty)));
            }
            set {
                // Assigning an equal item returns early, so no change notification is raised for
                // it.
                if ((object.Equals(this.PageItem, value) == true)) {
                    return;
                }
                this.SetValue(GroupInformationPage.PageItemProperty, value);
                base.OnPropertyChanged("PageItem");
            }
        }

        /// <summary>
        /// Returns the parent context only when its runtime type is exactly this class; a null
        /// PageItem, a null parent or any other type, subclasses included, yields null.
        /// </summary>
        private global::One.ViewModels.GroupAllgemeinCarouselPageViewModel getGroupAllgemeinCarouselPageViewModel() {
            if ((this.PageItem?.ParentBindingContext?.GetType() == typeof(One.ViewModels.GroupAllgemeinCarouselPageViewModel))) {
                return this.PageItem?.ParentBindingContext as global::One.ViewModels.GroupAllgemeinCarouselPageViewModel;
            }
            else {
                return null;
            }
        }
        
        /// <summary>
        /// Same exact-type test as the Allgemein lookup, for the Uebergabebuch parent.
        /// </summary>
        private global::One.ViewModels.GroupUebergabebuchCarouselPageViewModel getGroupUebergabebuchCarouselPageViewModel() {
            if ((this.PageItem?.ParentBindingContext?.GetType() == typeof(One.ViewModels.GroupUebergabebuchCarouselPageViewModel))) {
                return this.PageItem?.ParentBindingContext as global::One.ViewModels.GroupUebergabebuchCarouselPageViewModel;
            }
            else {
                return null;
            }
        }
        
        protected override void OnBindingContextChanged() {
            base.OnBindingContextChanged();
            // Taken before the type test so both branches see the current PageItem.
            this._carouselViewPageItem = this.PageItem;
            // An exact type match is required; a subclass of the view model would fall into the
            // else branch.
            if ((this.BindingContext?.GetType() == typeof(One.ViewModels.GroupInformationPageViewModel))) {
                this._groupInformationPageViewModel = (this.BindingContext as One.ViewModels.GroupInformationPageViewModel);
            }
            else {
                // For any other context the snapshot is pushed to the view model cached by an
                // earlier change; a null item is skipped.
                if ((this._carouselViewPageItem != null)) {
                    this._groupInformationPageViewModel.OnPageItemChanged(this._carouselViewPageItem);
                }
            }
        }

        public GroupInformationPage() {
            try {
                this.InitializeComponent();
            }
            catch (System.Exception ex) {
                throw ex;
            }
        }
        
        private void Handle_Tapped(object sender, global::System.EventArgs e) {
            this._carouselViewPageItem.AddImageCommand.Execute();
        }
        
        private void Handle_Tapped_Segment(object sender, global::System.EventArgs e) {
            // The item's flag picks both the parent view model and the carousel position:
            // Uebergabebuch moves to 1, otherwise Allgemein moves to 0.
            if (this.PageItem.IsUebergabebuch) {
                this.getGroupUebergabebuchCarouselPageViewModel().Position = 1;
            }
            else {
                this.getGroupAllgemeinCarouselPageViewModel().Position = 0;
            }
        }
        
        private void Handle_EreignisLabelTapped(object sender, global::System.EventArgs e) {
            // Looks among the children of the tapped label's parent grid for the view at the
            // position given by 5 and 0, then flips that checkbox.
            Mitaro3Toolkit.OneCheckbox checkBox = Mitaro3Toolkit.CommonUtils.GetViewFromGrid(((sender as global::Xamarin.Forms.Label).Parent as global::Xamarin.Forms.Grid).Children, 5, 0) as Mitaro3Toolkit.OneCheckbox;
            checkBox.IsChecked = (checkBox.IsChecked == false);
        }

        private void Handle_BackTapped(object sender, global::System.EventArgs e) {
            this._groupInformationPageViewModel.OnBackClicked();
        }
        
        /// <summary>
        /// The Allgemein parent is tried first, then Uebergabebuch; when neither type matches, the
        /// tap does nothing.
        /// </summary>
        private void Handle_SpeichernTapped(object sender, global::System.EventArgs e) {
            One.ViewModels.GroupAllgemeinCarouselPageViewModel allgemeinViewModel = this.getGroupAllgemeinCarouselPageViewModel();
            if ((allgemeinViewModel != null)) {
                allgemeinViewModel.SaveCommand.Execute();
            }
            else {
                One.ViewModels.GroupUebergabebuchCarouselPageViewModel uebergabebuchViewModel = this.getGroupUebergabebuchCarouselPageViewModel();
                if ((uebergabebuchViewModel != null)) {
                    uebergabebuchViewModel.SaveCommand.Execute();
                }
            }
        }
    }
}
#pragma warning restore 1591
