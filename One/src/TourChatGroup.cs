/*
 * Groups the ChatDto items of one tour as a bindable collection with a tour id, a display title
 * and an expanded flag. Its properties raise PropertyChanged through ObservableCollection's
 * protected notification method. The arrow icon is derived from the expanded state.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace One
{
    public class TourChatGroup : ObservableCollection<ChatDto>,  INotifyPropertyChanged
    {
        private long _tourId;
        private string _formattedTitle;
        private bool _expanded;

        public long tourId
        {
            get => this._tourId;
            set
            {
                if (this._tourId == value)
                {
                    return;
                }

                this._tourId = value;

                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(tourId)));
            }
        }

        public string formattedTitle
        {
            get => this._formattedTitle;
            set
            {
                if (string.Equals(this._formattedTitle, value, System.StringComparison.Ordinal))
                {
                    return;
                }

                this._formattedTitle = value;

                this.OnPropertyChanged(new PropertyChangedEventArgs(nameof(formattedTitle)));
            }
        }


        public bool Expanded
        {
            get => _expanded;
            set
            {
                if (_expanded != value)
                {
                    _expanded = value;
                    // StateIcon is derived from Expanded, so it is announced on every real change
                    // of Expanded.
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(StateIcon)));
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(Expanded)));
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(Expanded)));
                    OnPropertyChanged(new PropertyChangedEventArgs("StateIcon"));
                }
            }
        }

        /// <summary>
        /// Up arrow while expanded, down arrow while collapsed.
        /// </summary>
        public string StateIcon => Expanded ? "ic_arrow_up.png" : "ic_arrow_down.png";
    }
}
