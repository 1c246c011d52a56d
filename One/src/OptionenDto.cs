/*
 * A bindable single label. Its setter skips ordinally equal text and otherwise stores it and
 * notifies through SetProperty.
 */
using System;
using Prism.Mvvm;

namespace One
{
    public class OptionenDto : BindableBase
    {
        public string Bezeichnung
        {
            get { return _bezeichnung; }
            set
            {
                if (string.Equals(_bezeichnung, value, StringComparison.Ordinal))
                    return;
                this.SetProperty(ref _bezeichnung, value);
            }
        }

        private string _bezeichnung;
    }
}
