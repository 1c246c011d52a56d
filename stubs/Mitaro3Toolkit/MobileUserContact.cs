// Stands in for the Mitaro3Toolkit library: MobileUserContact, an address book entry, written from the app's calls.
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Mitaro3Toolkit.UserContacts
{
    public class MobileUserContact : INotifyPropertyChanged
    {
        private bool _isSelected;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Contact_DisplayName { get; set; }

        public string Contact_EmailId { get; set; }

        public string Contact_ImagePath { get; set; }

        /// <summary>
        /// The list row: name and mail address.
        /// </summary>
        public string Contact_FormattedNameEmail
        {
            get { return string.IsNullOrEmpty(Contact_EmailId) ? Contact_DisplayName : $"{Contact_DisplayName} <{Contact_EmailId}>"; }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected == value)
                    return;
                _isSelected = value;
                OnPropertyChanged();
            }
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
