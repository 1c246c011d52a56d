/*
 * A bindable pair of title and label texts. Each setter returns early on an ordinally equal value
 * and otherwise uses SetProperty to store it and notify under its own name.
 */
using System;
using Prism.Mvvm;

namespace One
{
    public class OptionenBenutzerinformationenDto : BindableBase
    {
        public string Titel
        {
            get { return _titel; }
            set
            {
                if (string.Equals(_titel, value, StringComparison.Ordinal))
                    return;
                // SetProperty repeats the equality check before assigning, so only a real change
                // reaches the view.
                this.SetProperty(ref _titel, value);
            }
        }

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

        private string _titel;
        private string _bezeichnung;
    }
}
