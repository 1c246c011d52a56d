/*
 * Runs a group carousel inside a page with its navigation bar hidden, and keeps one toolbar action
 * in step with the carousel page being shown. The constructor builds a "weiter" toolbar item and a
 * "speichern" toolbar item, takes their commands from the GroupUebergabebuchCarouselPageViewModel
 * in BindingContext, and shows only the first. When the group information page is selected or
 * scrolled to, the handlers copy the patient from the first carousel page into that item, fill in
 * its group name, users and image, and swap the toolbar to save. Moving to the add-participants
 * page swaps it back.
 */
using System;
using System.Linq;
using Mitaro3Toolkit;
using One.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace One.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GroupUebergabebuchCarouselPage : ContentPage
    {
        /// <summary>
        /// Kept as fields so that the position handler can remove and re-add these same instances
        /// when the visible page changes.
        /// </summary>
        ToolbarItem toolbarItemWeiter;
        ToolbarItem toolbarItemSave;

        public GroupUebergabebuchCarouselPage()
        {
            InitializeComponent();
            // This runs after InitializeComponent. The binding context must already hold the view
            // model here, because the result of the cast is dereferenced to read both commands.
            InitializeToolbarItems();

            //BackButton nur einen Pfeil anzeigen
            NavigationPage.SetBackButtonTitle(this, "");

            //NavigationBar auf der gesamten Seite ausblenden
            NavigationPage.SetHasNavigationBar(this, false);
        }


        void InitializeToolbarItems()
        {
            ToolbarItem toolbarItemWeiter = new ToolbarItem { Text = AppResources.weiter, Order = ToolbarItemOrder.Primary, Command = (this.BindingContext as GroupUebergabebuchCarouselPageViewModel).WeiterCommand };
            ToolbarItem toolbarItemSave = new ToolbarItem { Text = AppResources.speichern, Order = ToolbarItemOrder.Primary, Command = (this.BindingContext as GroupUebergabebuchCarouselPageViewModel).SaveCommand };

            this.toolbarItemWeiter = toolbarItemWeiter;
            this.toolbarItemSave = toolbarItemSave;

            // Only the forward item is visible at first. The save item is added once the
            // information page is reached.
            this.ToolbarItems.Add(toolbarItemWeiter);
        }

        void Handle_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            GroupUebergabebuchCarouselPageViewModel vm = this.BindingContext as GroupUebergabebuchCarouselPageViewModel;
            
            if (e.SelectedItem is GroupCarouselViewPageItem item && item.pageName.Equals("CAROUSELVIEW_GROUP_INFORMATION_PAGE"))
            {
                //Der eigentliche/echte Datensatz von der "Willkommen Seite" wird verwendet
                item.SelectedPatient = vm.Pages.ElementAt(0).SelectedPatient;

                // Unlike the position handler, this handler fills in the users only when a patient
                // is present.
                if (item.SelectedPatient != null)
                {
                    item.IsUebergabebuch = true;
                    item.Users = vm.Pages.ElementAt(1).AllUsers; //2. Page ist die Benutzer hinzufügen Seite
                    item.Gruppenname = item.SelectedPatient.formattedName;
                }

                OneImageConverter converter = new OneImageConverter();

                // With no patient, reading SelectedPatient.image throws, and the catch assigns the
                // placeholder. Either way the item ends up with an image.
                try
                {
                    item.ImageButtonAddGroup = (ImageSource)converter
                          .Convert(item.SelectedPatient.image, null,
                          "placeholder_image.png", null);
                }
                catch (Exception ex)
                {
                    item.mitaroLogger.getLogger().Error(ex.Message, ex);
                    item.ImageButtonAddGroup = (ImageSource)"placeholder_image.png";
                }
            }
        }

        void Handle_PositionSelected(object sender, SelectedPositionChangedEventArgs e)
        {
            GroupUebergabebuchCarouselPageViewModel vm = this.BindingContext as GroupUebergabebuchCarouselPageViewModel;
            var carouselView = sender as global::CarouselView.FormsPlugin.Abstractions.CarouselViewControl;

            // The current item is looked up by index in ItemsSource at the carousel position.
            // Anything that is not a GroupCarouselViewPageItem leaves the toolbar unchanged.
            if(!((carouselView.ItemsSource as System.Collections.IList)[carouselView.Position] is GroupCarouselViewPageItem item))
            {
                return;
            }

            if (item.pageName.Equals("CAROUSELVIEW_GROUP_INFORMATION_PAGE"))
            {
                // Removing an item that is not in the collection does nothing, so this works
                // whichever item is currently shown.
                this.ToolbarItems.Remove(toolbarItemWeiter);
                this.ToolbarItems.Add(toolbarItemSave);

                //Der eigentliche/echte Datensatz von der "Willkommen Seite" wird verwendet
                item.SelectedPatient = vm.Pages.ElementAt(0).SelectedPatient;
                // The participants are taken with or without a patient, so saving without one
                // reports the missing patient rather than missing participants.
                item.Users = vm.Pages.ElementAt(1).AllUsers; //2. Page ist die Benutzer hinzufügen Seite

                if (item.SelectedPatient != null)
                {
                    item.IsUebergabebuch = true;
                    item.Gruppenname = item.SelectedPatient.formattedName;
                }

                OneImageConverter converter = new OneImageConverter();

                try
                {
                    item.ImageButtonAddGroup = (ImageSource)converter
                          .Convert(item.SelectedPatient.image, null,
                          "placeholder_image.png", null);
                }
                catch (Exception ex)
                {
                    item.mitaroLogger.getLogger().Error(ex.Message, ex);
                    item.ImageButtonAddGroup = (ImageSource)"placeholder_image.png";
                }
            }
            else if(item.pageName == "CAROUSELVIEW_GROUP_ADD_PARTICIPANTS_PAGE")
            {
                // This check keeps the forward item from being added a second time when the
                // participants page is reached without first visiting the information page.
                if (this.ToolbarItems.Contains(toolbarItemSave))
                {
                    this.ToolbarItems.Remove(toolbarItemSave);
                    this.ToolbarItems.Add(toolbarItemWeiter);
                }
            }
        }
    }
}
