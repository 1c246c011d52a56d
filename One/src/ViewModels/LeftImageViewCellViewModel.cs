/*
 * An empty bindable view model for a cell, holding no state or behavior.
 */
using Prism.Mvvm;

namespace One.ViewModels
{
    public class LeftImageViewCellViewModel : BindableBase
    {
        public LeftImageViewCellViewModel()
        {
        }
    }
}
