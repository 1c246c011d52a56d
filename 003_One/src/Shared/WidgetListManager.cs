/*
 * Holds a settable observable collection of WidgetDto, which stays null until assigned.
 */
using One.ViewModels;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace One.Shared
{
    public class WidgetListManager : IWidgetListManager
    {
        #region properties

        public ObservableCollection<WidgetDto> WidgetList { get; set; }

        #endregion
    }
}
