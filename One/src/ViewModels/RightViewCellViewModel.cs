/*
 * Bindable view model for a cell, with no state or behaviour.
 */
using Prism.Mvvm;

namespace One.ViewModels
{
    public class RightViewCellViewModel : BindableBase
    {
        public RightViewCellViewModel()
        {
        }
    }
}
