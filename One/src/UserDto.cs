/*
 * Bindable user model that Newtonsoft maps to and from JSON, and that views bind to directly.
 * Every setter returns early when the value is unchanged, so PropertyChanged fires only on a real
 * change. Setters of fields that feed computed properties also raise a change for those
 * properties. The JsonIgnore members carry UI state or values derived at read time. Two of them,
 * isAngemeldeterBenutzer and userinfoDto, read the CurrentUserManager and UserinfoManager
 * singletons. Their results can therefore change without any setter here running, and nothing in
 * this class raises an event when they do.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Prism.Mvvm;
using Xamarin.Forms;

namespace One {
    public class UserDto : BindableBase {
        private string _userId;
        private string _openId;
        private string _firstName;
        private string _lastName;
        private string _name;
        private string _position;
        private string _phone;
        private string _fax;
        private string _image;

        private string _mobile;
        private string _currentpassword;
        private string _password;
        private string _mail;
        /// <summary>
        /// The value is nullable, so an absent or null JSON value stays distinct from false.
        /// </summary>
        private bool? _disabled;
        private string _street;
        private string _zipcode;
        private string _city;
        private GroupDto _group;
        private OrganisationDto _organisation;
        /// <summary>
        /// A null value here is what makes isLastMessageRead false.
        /// </summary>
        private long? _lastMessageReadAt;
        /// <summary>
        /// status has no JSON mapping. Only code sets it, and statusColor depends on it.
        /// </summary>
        private string _status;
        private bool _admin;

        /// <summary>
        /// The next three fields hold view state only and never appear in JSON.
        /// </summary>
        private bool _isSelected;
        private bool _isSuchenViewCell;
        private bool _hasUebergabebuch;

        [JsonProperty("userId")]
        public string userId {
            get => _userId;
            set {
                // String setters compare ordinally and case-sensitively. Null to null counts as no
                // change.
                if (String.Equals(_userId, value, StringComparison.Ordinal)) return;
                _userId = value;
                OnPropertyChanged(nameof(userId));
            }
        }

        [JsonProperty("openId")]
        public string openId {
            get => _openId;
            set {
                if (String.Equals(_openId, value, StringComparison.Ordinal)) return;
                _openId = value;
                // Both computed properties match on openId, so their bindings must refresh when it
                // changes.
                OnPropertyChanged(nameof(isAngemeldeterBenutzer));
                OnPropertyChanged(nameof(userinfoDto));
                OnPropertyChanged(nameof(openId));
            }
        }

        [JsonProperty("firstName")]
        public string firstName {
            get => _firstName;
            set {
                if (String.Equals(_firstName, value, StringComparison.Ordinal)) return;
                _firstName = value;
                // formattedName falls back to first and last name, so it is re-raised here.
                OnPropertyChanged(nameof(formattedName));
                OnPropertyChanged(nameof(firstName));
            }
        }

        [JsonProperty("lastName")]
        public string lastName {
            get => _lastName;
            set {
                if (String.Equals(_lastName, value, StringComparison.Ordinal)) return;
                _lastName = value;
                OnPropertyChanged(nameof(formattedName));
                OnPropertyChanged(nameof(lastName));
            }
        }

        [JsonProperty("name")]
        public string name {
            get => _name;
            set {
                if (String.Equals(_name, value, StringComparison.Ordinal)) return;
                _name = value;
                // A non-empty name overrides the first and last name in formattedName.
                OnPropertyChanged(nameof(formattedName));
                OnPropertyChanged(nameof(name));
            }
        }

        [JsonProperty("position")]
        public string position {
            get => _position;
            set {
                if (String.Equals(_position, value, StringComparison.Ordinal)) return;
                _position = value;
                OnPropertyChanged(nameof(position));
            }
        }

        [JsonProperty("phone")]
        public string phone {
            get => _phone;
            set {
                if (String.Equals(_phone, value, StringComparison.Ordinal)) return;
                _phone = value;
                OnPropertyChanged(nameof(phone));
            }
        }

        [JsonProperty("fax")]
        public string fax {
            get => _fax;
            set {
                if (String.Equals(_fax, value, StringComparison.Ordinal)) return;
                _fax = value;
                OnPropertyChanged(nameof(fax));
            }
        }

        [JsonProperty("image")]
        public string image {
            get => _image;
            set {
                if (String.Equals(_image, value, StringComparison.Ordinal)) return;
                _image = value;
                OnPropertyChanged(nameof(image));
            }
        }

        [JsonProperty("mobile")]
        public string mobile {
            get => _mobile;
            set {
                if (String.Equals(_mobile, value, StringComparison.Ordinal)) return;
                _mobile = value;
                OnPropertyChanged(nameof(mobile));
            }
        }

        [JsonProperty("currentpassword")]
        public string currentpassword {
            get => _currentpassword;
            set {
                if (String.Equals(_currentpassword, value, StringComparison.Ordinal)) return;
                _currentpassword = value;
                OnPropertyChanged(nameof(currentpassword));
            }
        }

        [JsonProperty("password")]
        public string password {
            get => _password;
            set {
                if (String.Equals(_password, value, StringComparison.Ordinal)) return;
                _password = value;
                OnPropertyChanged(nameof(password));
            }
        }

        [JsonProperty("mail")]
        public string mail {
            get => _mail;
            set {
                if (String.Equals(_mail, value, StringComparison.Ordinal)) return;
                _mail = value;
                OnPropertyChanged(nameof(mail));
            }
        }

        [JsonProperty("disabled")]
        public bool? disabled {
            get => _disabled;
            set {
                // Equals on boxed nullables treats null and null as equal. A change from null to
                // false counts as a change and raises the event.
                if (Equals(disabled, value)) return;
                _disabled = value;
                OnPropertyChanged(nameof(disabled));
            }
        }

        [JsonProperty("street")]
        public string street {
            get => _street;
            set {
                if (String.Equals(_street, value, StringComparison.Ordinal)) return;
                _street = value;
                OnPropertyChanged(nameof(street));
            }
        }

        [JsonProperty("zipcode")]
        public string zipcode {
            get => _zipcode;
            set {
                if (String.Equals(_zipcode, value, StringComparison.Ordinal)) return;
                _zipcode = value;
                OnPropertyChanged(nameof(zipcode));
            }
        }

        [JsonProperty("city")]
        public string city {
            get => _city;
            set {
                if (String.Equals(_city, value, StringComparison.Ordinal)) return;
                _city = value;
                OnPropertyChanged(nameof(city));
            }
        }

        [JsonProperty("group")]
        public GroupDto group {
            get => _group;
            set {
                // For GroupDto, Equals is reference equality unless that type overrides it.
                if (Equals(_group, value)) return;
                _group = value;
                OnPropertyChanged(nameof(group));
            }
        }

        [JsonProperty("organisation")]
        public OrganisationDto organisation {
            get => _organisation;
            set {
                if (Equals(_organisation, value)) return;
                _organisation = value;
                OnPropertyChanged(nameof(organisation));
            }
        }

        [JsonProperty("lastMessageReadAt")]
        public long? lastMessageReadAt {
            get => _lastMessageReadAt;
            set {
                if (Equals(lastMessageReadAt, value)) return;
                _lastMessageReadAt = value;
                // isLastMessageRead depends only on whether this value is null.
                OnPropertyChanged(nameof(isLastMessageRead));
                OnPropertyChanged(nameof(lastMessageReadAt));
            }
        }

        [JsonProperty("admin")]
        public bool admin {
            get => _admin;
            set {
                if (_admin == value) return;
                _admin = value;
                OnPropertyChanged(nameof(admin));
            }
        }

        /// <summary>
        /// The capitalised name differs from its neighbours. nameof keeps the event name matching
        /// the property exactly.
        /// </summary>
        [JsonIgnore]
        public bool IsSuchenViewCell {
            get => _isSuchenViewCell;
            set {
                if (_isSuchenViewCell == value) return;
                _isSuchenViewCell = value;
                OnPropertyChanged(nameof(IsSuchenViewCell));
            }
        }

        [JsonIgnore]
        public bool isSelected {
            get => _isSelected;
            set {
                if (_isSelected == value) return;
                // SetProperty stores the value and raises PropertyChanged for isSelected through
                // the caller member name.
                SetProperty(ref _isSelected, value);
            }
        }

        [JsonIgnore]
        public string status {
            get => _status;
            set {
                if (String.Equals(_status, value, StringComparison.Ordinal)) return;
                // SetProperty raises the event for status. statusColor is derived from status and
                // is raised separately after it.
                SetProperty(ref _status, value);
                OnPropertyChanged(nameof(statusColor));
            }
        }

        [JsonIgnore]
        public Color statusColor {
            get {
                // The string == is ordinal. Any status other than the two names, including null,
                // gives black.
                if (status == UserStatusEnm.ONLINE.Name) return Color.Green;
                if (status == UserStatusEnm.OFFLINE.Name) return Color.Red;
                return Color.Black;
            }
        }

        [JsonIgnore]
        public bool isLastMessageRead => lastMessageReadAt != null;

        [JsonIgnore]
        public string formattedName {
            get {
                // With name null, firstName "X" and lastName "Y", the result is "X Y". An empty
                // name takes the same path. If all three are null, the result is a single space,
                // because null interpolates as empty.
                return string.IsNullOrEmpty(name) ? $"{firstName} {lastName}" : name;
            }
        }

        [JsonIgnore]
        public bool isAngemeldeterBenutzer {
            get {
                try {
                    // If CurrentUserManager.Instance or CurrentUser is null, the access throws and
                    // the catch returns false. A null openId matches a current user whose openId
                    // is also null.
                    if (openId == CurrentUserManager.Instance.CurrentUser.openId) return true;
                    return false;
                }
                catch (Exception e) {
                    return false;
                }
            }
        }

        [JsonIgnore]
        public UserinfoDto userinfoDto {
            get {
                var userinfoDtos = UserinfoManager.Instance.UserinfoDtos;
                // The result is never null. A null or empty list gives a fresh empty UserinfoDto,
                // so each read returns a new object rather than a shared one.
                if (userinfoDtos == null || userinfoDtos.Count <= 0) return new UserinfoDto();

                try {
                    // When several entries share an OpenId, the first one in list order wins. The
                    // comparison is ordinal string equality.
                    var userinfoDto = userinfoDtos.FirstOrDefault(u => u.OpenId == openId);
                    if (userinfoDto != null) return userinfoDto;
                }
                catch (Exception e) {
                    // If the lookup throws, for example because the list changes during
                    // enumeration, the result falls back to an empty UserinfoDto instead of the
                    // exception reaching the binding.
                    return new UserinfoDto();
                }

                // No matching OpenId also yields an empty object.
                return new UserinfoDto();
            }
        }

        [JsonIgnore]
        public bool hasUebergabebuch {
            get => _hasUebergabebuch;
            set {
                if (_hasUebergabebuch == value) return;
                _hasUebergabebuch = value;
                OnPropertyChanged(nameof(hasUebergabebuch));
            }
        }
    }
}
