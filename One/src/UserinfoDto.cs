/*
 * Holds one user's profile as read from and written to JSON, with change notification so bound
 * views refresh when a value is replaced. Every mapped property follows the same pattern: compare
 * the new value with the stored one, return early if equal, otherwise store it and raise
 * PropertyChanged through Prism's BindableBase. The three name setters also raise formattedName, a
 * computed display name kept out of JSON. Group and organisation data sit in two nested plain
 * classes that raise no notifications of their own, so bound views see changes to them only when
 * the whole object is replaced.
 */
using Newtonsoft.Json;
using Prism.Mvvm;

namespace One
{
    public class UserinfoDto : BindableBase
    {
        /// <summary>
        /// _status is the only backing field written through SetProperty; all the others are
        /// assigned directly and notified by hand.
        /// </summary>
        private string _status;
        private string userId;
        private string openId;
        private string name;
        private string lastname;
        private Gruppe group;
        private string position;
        private bool activated;
        private bool industryNotification;
        private bool disabled;
        private object customFields;
        private object settings;
        private string firstname;
        private string image;
        private string phone;
        private string mail;
        private string fax;
        private string mobile;
        private string street;
        private string zipcode;
        private string city;
        private Organization organisation;

        [JsonProperty ("userId")]
        public string UserId
        {
            get { return userId; }
            set
            {
                // Ordinal comparison means a change in case alone, such as "abc" to "ABC", counts
                // as a change and raises the event, while null to null returns early.
                if (string.Equals (userId, value, System.StringComparison.Ordinal)) return;
                userId = value;
                OnPropertyChanged (nameof (UserId));
            }
        }

        [JsonProperty ("openId")]
        public string OpenId
        {
            get { return openId; }
            set
            {
                if (string.Equals (openId, value, System.StringComparison.Ordinal)) return;
                openId = value;
                OnPropertyChanged (nameof (OpenId));
            }
        }

        [JsonProperty ("name")]
        public string Name
        {
            get { return name; }
            set
            {
                if (string.Equals (name, value, System.StringComparison.Ordinal)) return;
                name = value;
                // formattedName is raised as well because its getter reads Name; without it, a
                // view bound to formattedName would keep showing the old text.
                OnPropertyChanged (nameof (formattedName));
                OnPropertyChanged (nameof (Name));
            }
        }

        [JsonProperty ("lastname")]
        public string Lastname
        {
            get { return lastname; }
            set
            {
                if (string.Equals (lastname, value, System.StringComparison.Ordinal)) return;
                lastname = value;
                // Raised even when Name is non-empty, in which case formattedName ignores Lastname
                // and the extra event only causes bindings to re-read an unchanged value.
                OnPropertyChanged (nameof (formattedName));
                OnPropertyChanged (nameof (Lastname));
            }
        }

        [JsonProperty ("group")]
        public Gruppe Group
        {
            get { return group; }
            set
            {
                // Gruppe does not override Equals, so object.Equals compares references here: a
                // freshly deserialized Gruppe with identical values still counts as a change and
                // raises Group.
                if (object.Equals(group, value)) return;
                group = value;
                OnPropertyChanged (nameof (Group));
            }
        }

        [JsonProperty ("position")]
        public string Position
        {
            get { return position; }
            set
            {
                if (string.Equals (position, value, System.StringComparison.Ordinal)) return;
                position = value;
                OnPropertyChanged (nameof (Position));
            }
        }

        [JsonProperty ("activated")]
        public bool Activated
        {
            get { return activated; }
            set
            {
                // Booleans start false, so setting false on a new instance returns early and
                // raises nothing.
                if (activated == value) return;
                activated = value;
                OnPropertyChanged (nameof (Activated));
            }
        }

        [JsonProperty ("industryNotification")]
        public bool IndustryNotification
        {
            get { return industryNotification; }
            set
            {
                if (industryNotification == value) return;
                industryNotification = value;
                OnPropertyChanged (nameof (IndustryNotification));
            }
        }

        [JsonProperty ("disabled")]
        public bool Disabled
        {
            get { return disabled; }
            set
            {
                if (disabled == value) return;
                disabled = value;
                OnPropertyChanged (nameof (Disabled));
            }
        }

        [JsonProperty ("customFields")]
        public object CustomFields
        {
            get { return customFields; }
            set
            {
                // object.Equals uses whatever equality the runtime type of the value defines; null
                // on both sides returns early.
                if (object.Equals(customFields, value)) return;
                customFields = value;
                OnPropertyChanged (nameof (CustomFields));
            }
        }

        [JsonProperty ("status")]
        public string Status
        {
            get { return _status; }
            set
            {
                // An ordinal match returns before SetProperty; otherwise SetProperty stores the
                // value and raises Status, taking the property name from the calling setter.
                if (string.Equals (_status, value, System.StringComparison.Ordinal)) return;
                SetProperty (ref _status, value);
            }
        }

        [JsonProperty ("settings")]
        public object Settings
        {
            get { return settings; }
            set
            {
                if (object.Equals (settings, value)) return;
                settings = value;
                OnPropertyChanged (nameof (Settings));
            }
        }

        [JsonProperty ("firstname")]
        public string Firstname
        {
            get { return firstname; }
            set
            {
                // formattedName is raised because it falls back to Firstname whenever Name is null
                // or empty.
                if (string.Equals (firstname, value, System.StringComparison.Ordinal)) return;
                firstname = value;
                OnPropertyChanged (nameof (formattedName));
                OnPropertyChanged (nameof (Firstname));
            }
        }

        [JsonProperty ("image")]
        public string Image
        {
            get { return image; }
            set
            {
                if (string.Equals (image, value, System.StringComparison.Ordinal)) return;
                image = value;
                OnPropertyChanged (nameof (Image));
            }
        }

        [JsonProperty ("phone")]
        public string Phone
        {
            get { return phone; }
            set
            {
                if (string.Equals (phone, value, System.StringComparison.Ordinal)) return;
                phone = value;
                OnPropertyChanged (nameof (Phone));
            }
        }

        [JsonProperty ("mail")]
        public string Mail
        {
            get { return mail; }
            set
            {
                if (string.Equals (mail, value, System.StringComparison.Ordinal)) return;
                mail = value;
                OnPropertyChanged (nameof (Mail));
            }
        }

        [JsonProperty ("fax")]
        public string Fax
        {
            get { return fax; }
            set
            {
                if (string.Equals (fax, value, System.StringComparison.Ordinal)) return;
                fax = value;
                OnPropertyChanged (nameof (Fax));
            }
        }

        [JsonProperty ("mobile")]
        public string Mobile
        {
            get { return mobile; }
            set
            {
                if (string.Equals (mobile, value, System.StringComparison.Ordinal)) return;
                mobile = value;
                OnPropertyChanged (nameof (Mobile));
            }
        }

        [JsonProperty ("street")]
        public string Street
        {
            get { return street; }
            set
            {
                if (string.Equals (street, value, System.StringComparison.Ordinal)) return;
                street = value;
                OnPropertyChanged(nameof (Street));
            }
        }

        [JsonProperty ("zipcode")]
        public string Zipcode
        {
            get { return zipcode; }
            set
            {
                if (string.Equals (zipcode, value, System.StringComparison.Ordinal)) return;
                zipcode = value;
                OnPropertyChanged (nameof (Zipcode));
            }
        }

        [JsonProperty ("city")]
        public string City
        {
            get { return city; }
            set
            {
                if (string.Equals (city, value, System.StringComparison.Ordinal)) return;
                city = value;
                OnPropertyChanged (nameof (City));
            }
        }

        [JsonProperty ("organisation")]
        public Organization Organisation
        {
            get { return organisation; }
            set
            {
                // Organization, like Gruppe, has no Equals override, so replacing it with an
                // equal-looking copy still raises Organisation.
                if (object.Equals(organisation, value)) return;
                organisation = value;
                OnPropertyChanged (nameof (Organisation));
            }
        }

        /// <summary>
        /// The class uses Newtonsoft's default opt-out mode, so without JsonIgnore this computed
        /// value would be written out under a formattedName key.
        /// </summary>
        [JsonIgnore]
        public string formattedName
        {
            get
            {
                // Name wins when it has any text; otherwise first and last name are joined with
                // one space. Example: Name null, Firstname "Ann", Lastname "Lee" gives "Ann Lee";
                // with Lastname null it gives "Ann " with a trailing space, and with all three
                // null a single space.
                if (string.IsNullOrEmpty (Name))
                {
                    return $"{Firstname} {Lastname}";
                }
                return Name;
            }
        }

        /// <summary>
        /// Plain nested class: its setters raise no notification, so editing Name or Admin on an
        /// existing Gruppe leaves bound views of the user unchanged until Group is reassigned.
        /// </summary>
        public class Gruppe
        {
            [JsonProperty ("name")]
            public string Name { get; set; }

            [JsonProperty ("label")]
            public string Label { get; set; }

            [JsonProperty ("admin")]
            public bool Admin { get; set; }

            [JsonProperty ("defaultGroup")]
            public bool DefaultGroup { get; set; }
        }

        /// <summary>
        /// Also a plain nested class; Id is an int, so a JSON object without an id leaves it at 0.
        /// </summary>
        public class Organization
        {
            [JsonProperty ("id")]
            public int Id { get; set; }

            [JsonProperty ("name")]
            public string Name { get; set; }

            [JsonProperty ("inviteCode")]
            public string InviteCode { get; set; }
        }
    }
}
