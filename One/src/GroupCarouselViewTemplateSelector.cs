/*
 * Chooses which page view the group carousel shows for each item by matching the item's pageName
 * string against three fixed names, each mapped to a DataTemplate built once in the constructor.
 * Before choosing, it stores the container's binding context in one of two fields when that
 * context is exactly one of the two group carousel view models.
 */
using System;
using Xamarin.Forms;

namespace One
{
    public class GroupCarouselViewTemplateSelector : DataTemplateSelector
    {
        readonly DataTemplate addParticipantsDataTemplate;
        readonly DataTemplate groupInformationDataTemplate;
        readonly DataTemplate selectPatientDataTemplate;

        ViewModels.GroupAllgemeinCarouselPageViewModel _groupAllgemeinCarouselPageViewModel;
        ViewModels.GroupUebergabebuchCarouselPageViewModel _groupUebergabebuchCarouselPageViewModel;
        /// <summary>
        /// Each template is built once, and its PageItem property is bound to the PageItem path of
        /// the created page's binding context.
        /// </summary>
        public GroupCarouselViewTemplateSelector()
        {
            addParticipantsDataTemplate = new DataTemplate(typeof(Views.AddParticipantsPage));
            addParticipantsDataTemplate.SetBinding(Views.AddParticipantsPage.PageItemProperty, "PageItem");

            groupInformationDataTemplate = new DataTemplate(typeof(Views.GroupInformationPage));
            groupInformationDataTemplate.SetBinding(Views.GroupInformationPage.PageItemProperty, "PageItem");

            selectPatientDataTemplate = new DataTemplate(typeof(Views.SelectPatientPage));
            selectPatientDataTemplate.SetBinding(Views.SelectPatientPage.PageItemProperty, "PageItem");

        }

        /// <summary>
        /// The code reads container.BindingContext and item.pageName without null checks, so both
        /// must be present and item must be a GroupCarouselViewPageItem. A pageName other than the
        /// three listed returns null.
        /// </summary>
        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            // The GetType comparison is exact, so a subclass of either view model is not stored.
            if (container.BindingContext.GetType() == typeof(ViewModels.GroupAllgemeinCarouselPageViewModel))
            {
                _groupAllgemeinCarouselPageViewModel = container.BindingContext as ViewModels.GroupAllgemeinCarouselPageViewModel;
            }
            else if (container.BindingContext.GetType() == typeof(ViewModels.GroupUebergabebuchCarouselPageViewModel))
            {
                _groupUebergabebuchCarouselPageViewModel = container.BindingContext as ViewModels.GroupUebergabebuchCarouselPageViewModel;
            }

            var groupCarouselViewPageItem = item as GroupCarouselViewPageItem;


			if (groupCarouselViewPageItem.pageName.Equals("CAROUSELVIEW_GROUP_ADD_PARTICIPANTS_PAGE"))
			{
                // One template instance serves every item with this page name, and SetValue stores
                // the current item on it before it is returned.
                addParticipantsDataTemplate.SetValue(Views.AddParticipantsPage.PageItemProperty, item);
				return addParticipantsDataTemplate;
			}
			else if (groupCarouselViewPageItem.pageName.Equals("CAROUSELVIEW_GROUP_INFORMATION_PAGE"))
			{
				groupInformationDataTemplate.SetValue(Views.GroupInformationPage.PageItemProperty, item);
				return groupInformationDataTemplate;
			}
			else if (groupCarouselViewPageItem.pageName.Equals("CAROUSELVIEW_GROUP_SELECT_PATIENT_PAGE"))
			{
				selectPatientDataTemplate.SetValue(Views.SelectPatientPage.PageItemProperty, item);
				return selectPatientDataTemplate;
			}

            return null;
        }

    }
}
