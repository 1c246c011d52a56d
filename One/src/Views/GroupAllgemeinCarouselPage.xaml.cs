/*
 * Switches the toolbar of a group-creation carousel between a continue button and a save button as
 * the user swipes between its pages, using commands from the page's view model. The constructor
 * builds both buttons once and keeps them in fields, so the swipe handler can remove and re-add
 * the same instances. Reaching the information page also copies the chosen members from the first
 * page and loads the current user's image.
 */
using One;
using Mitaro3Toolkit;
using One.ViewModels;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CarouselView.FormsPlugin.Abstractions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace One.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GroupAllgemeinCarouselPage : ContentPage
    {
        ToolbarItem toolbarItemWeiter;
        ToolbarItem toolbarItemSave;

        public GroupAllgemeinCarouselPage()
        {
            try
            {
                InitializeComponent();
                // Must run after InitializeComponent, because the buttons' commands are read from
                // BindingContext; if it is not a GroupAllgemeinCarouselPageViewModel by then, the
                // command access throws.
                InitializeToolbarItems();
                NavigationPage.SetBackButtonTitle(this, "");
                NavigationPage.SetHasNavigationBar(this, false);
            }
            catch (Exception ex)
            {
                throw ex;
            }


        }
        private void InitializeToolbarItems()
        {
            ToolbarItem toolbarItemWeiter = new ToolbarItem
            {
                Text = AppResources.weiter,
                Order = ToolbarItemOrder.Primary,
                Command = ((GroupAllgemeinCarouselPageViewModel)BindingContext).WeiterCommand
            };

            ToolbarItem toolbarItemSave = new ToolbarItem
            {
                Text = AppResources.speichern,
                Order = ToolbarItemOrder.Primary,
                Command = ((GroupAllgemeinCarouselPageViewModel)BindingContext).SaveCommand
            };

            // The locals above shadow these fields, so without these assignments the handler would
            // see null buttons.
            this.toolbarItemWeiter = toolbarItemWeiter;
            this.toolbarItemSave = toolbarItemSave;

            // Only the continue button starts visible; the save button is added when the
            // information page is selected.
            this.ToolbarItems.Add(toolbarItemWeiter);
        }
        void Handle_PositionSelected(object sender, SelectedPositionChangedEventArgs e)
        {
            var vm = this.BindingContext as GroupAllgemeinCarouselPageViewModel;

            CarouselViewControl carousel = sender as CarouselViewControl;
            // The item is read from ItemsSource at the carousel's current position, and it is null
            // when that entry is not a GroupCarouselViewPageItem.
            var item = (carousel.ItemsSource as IList)[carousel.Position] as GroupCarouselViewPageItem;

            if (item == null) return;

            try
            {
                if (!string.IsNullOrEmpty(item.pageName) && item.pageName.Equals("CAROUSELVIEW_GROUP_INFORMATION_PAGE"))
                {
                    item.SelectedSegmentedButtonTitle = "Speichern";
                    this.ToolbarItems.Remove(toolbarItemWeiter);
                    this.ToolbarItems.Add(toolbarItemSave);
                    // Carries the members chosen on the first page (index 0) over to the details
                    // page, also those its search hides.
                    item.Users = vm.Pages.ElementAt(0).AllUsers;
                    OneImageConverter imageConverter = new OneImageConverter();
                    try
                    {

                        // If the conversion throws, the catch below sets the placeholder file name
                        // directly, which Xamarin.Forms turns into a file image source.
                        item.ImageButtonAddGroup = (ImageSource)imageConverter.Convert(CurrentUserManager.Instance.CurrentUser.image, null, "placeholder_image.png", null);

                    }
                    catch (Exception ex)
                    {
                        item.mitaroLogger.getLogger().Error(ex.Message, ex);
                        item.ImageButtonAddGroup = "placeholder_image.png";
                    }



                }
                else if (item.pageName == "CAROUSELVIEW_GROUP_ADD_PARTICIPANTS_PAGE")
                {

                    item.SelectedSegmentedButtonTitle = "Weiter";
                    // The swap back to the continue button happens only while the save button is
                    // showing.
                    if (this.ToolbarItems.Contains(this.toolbarItemSave))
                    {
                        this.ToolbarItems.Remove(toolbarItemSave);
                        this.ToolbarItems.Add(toolbarItemWeiter);
                    }


                }
            }
            catch (Exception ex)
            {
                // Errors are logged rather than rethrown, so a failed page switch does not escape
                // the event handler.
                item.mitaroLogger.getLogger().Error(ex.Message, ex);

            }


        }

    }
}
