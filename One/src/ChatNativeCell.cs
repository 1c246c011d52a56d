/*
 * Holds the data for one chat list row as six string bindable properties on a ViewCell, so that
 * XAML or code bindings can fill them in. The constructor sets no View, so whatever displays the
 * row must read these properties itself. Each property uses the same guarded setter, which skips
 * equal values and then raises PropertyChanged.
 */
using Xamarin.Forms;

namespace One
{
    public class ChatNativeCell : ViewCell
    {
        public ChatNativeCell()
        : base()
        {
        }
		/// <summary>
		/// Owner is ChatNativeCell with a default of string.Empty, so an unset cell reads empty
		/// text rather than null. OneWay means a binding copies source values into the cell but
		/// never back.
		/// </summary>
		public static readonly BindableProperty GroupNameProperty = BindableProperty.Create (nameof (GroupName), typeof(string), typeof(ChatNativeCell), string.Empty, BindingMode.OneWay);

        public string GroupName
        {
            get { return (string)GetValue(GroupNameProperty); }
            set
            {
                // Compares with string ==, so assigning the same text again raises no change
                // notice. Null and empty count as different, so null replacing the empty default
                // still gets stored.
                if (GroupName == value)
                {
                    return;
                }
                SetValue(GroupNameProperty, value);
                // Raised after SetValue has stored the value; the other five properties follow
                // this same guard, store and notify order.
                OnPropertyChanged(nameof(GroupName));
            }
        }

        public static readonly BindableProperty LastMessageProperty = BindableProperty.Create (nameof (LastMessage), typeof(string), typeof(ChatNativeCell), string.Empty, BindingMode.OneWay);

        public string LastMessage
        {
            get { return (string)GetValue(LastMessageProperty); }
            set
            {
                if (LastMessage == value)
                {
                    return;
                }
                SetValue(LastMessageProperty, value);
                OnPropertyChanged(nameof(LastMessage));
            }
        }

		public static readonly BindableProperty LastActivityProperty = BindableProperty.Create (nameof (LastActivity), typeof(string), typeof(ChatNativeCell), string.Empty, BindingMode.OneWay);

		public string LastActivity
        {
			get { return (string)GetValue(LastActivityProperty); }
            set
            {
                if (LastActivity == value)
                {
                    return;
                }
                SetValue(LastActivityProperty, value);
                OnPropertyChanged(nameof(LastActivity));
            }
        }

		/// <summary>
		/// The count is stored as text, not a number, for example "3".
		/// </summary>
		public static readonly BindableProperty CountNewMessagesProperty = BindableProperty.Create (nameof (CountNewMessages), typeof(string), typeof(ChatNativeCell), string.Empty, BindingMode.OneWay);

		public string CountNewMessages
        {
			get { return (string)GetValue(CountNewMessagesProperty); }
            set
            {
                if (CountNewMessages == value)
                {
                    return;
                }
                SetValue(CountNewMessagesProperty, value);
                OnPropertyChanged(nameof(CountNewMessages));
            }
        }

		public static readonly BindableProperty ParticipantStatusProperty = BindableProperty.Create (nameof (ParticipantStatus), typeof(string), typeof(ChatNativeCell), string.Empty, BindingMode.OneWay);

		public string ParticipantStatus
        {
			get { return (string)GetValue(ParticipantStatusProperty); }
            set
            {
                if (ParticipantStatus == value)
                {
                    return;
                }
                SetValue(ParticipantStatusProperty, value);
                OnPropertyChanged(nameof(ParticipantStatus));
            }
        }

		public static readonly BindableProperty ImageFilenameProperty = BindableProperty.Create (nameof (ImageFilename), typeof(string), typeof(ChatNativeCell), string.Empty, BindingMode.OneWay);

		public string ImageFilename
        {
			get { return (string)GetValue(ImageFilenameProperty); }
            set
            {
                if (ImageFilename == value)
                {
                    return;
                }
                SetValue(ImageFilenameProperty, value);
                OnPropertyChanged(nameof(ImageFilename));
            }
        }

    }
}
