/*
 * Wraps one login-frequency option as a selectable, bindable item whose display text Bezeichnung
 * comes from the option's Name.
 */
using Prism.Mvvm;

namespace One
{
	public class AnmeldehaeufigkeitDto : BindableBase
	{
        private LoginFrequencyEnm _loginFrequency;

        public LoginFrequencyEnm LoginFrequency
        {
            get => _loginFrequency;
            set
            {
                if (Equals(_loginFrequency, value))
                {
                    return;
                }

                SetProperty(ref _loginFrequency, value);;
                // Bezeichnung is computed from LoginFrequency, so it needs its own change notice
                // each time LoginFrequency changes, or bound labels would keep the old name.
                OnPropertyChanged(nameof(Bezeichnung));
            }
        }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value)
                {
                    return;
                }
                SetProperty(ref _isSelected, value);
            }
        }
        public string Bezeichnung => LoginFrequency.Name;
    }
}
