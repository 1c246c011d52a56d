/*
 * Models one widget: the JSON fields it arrives with plus view state such as the busy flag, badge
 * text, visibility and layout sizes. Mapped data lives in WidgetDto and the small opt-in classes
 * below it, while computed properties derive display values from it: WidgetName from shortname or
 * information.name, WidgetMainColor from information.appearance.mainColor, and the icon file name
 * from id. Setters of those source fields also raise the computed properties that depend on them,
 * so bindings refresh. Each instance resolves an ISetting service when it is constructed and reads
 * the short-name preference from it on every get.
 */
using Mitaro3Toolkit;
using Newtonsoft.Json;
using Prism.Mvvm;
using Xamarin.Forms;

namespace One
{
    /// <summary>
    /// Unlike the classes below, WidgetDto uses Newtonsoft's default opt-out mode, so every public
    /// view-only property carries JsonIgnore; a new one without it would be written to JSON and, if
    /// settable, filled from a matching key.
    /// </summary>
    public class WidgetDto : BindableBase
    {

        #region private Fields

        /// <summary>
        /// Starts as an empty string, which fails int parsing, so the badge stays hidden until a
        /// count is set.
        /// </summary>
        private string _widgetBadgeCount = "";
        private bool _isBusy;
        private bool _isVisible = true;
        private bool _isPlaceholderVisible;
        private Thickness _widgetMargin;
        /// <summary>
        /// Fallback hex color used by WidgetMainColor when the widget's appearance has no
        /// mainColor.
        /// </summary>
        private string _widgetDefaultColor = "#025C9C";
        private bool _isShortNameVisible;
        private bool _isWidgetIconVisible = true;
        private string latestnewsTitleText;
        private string _id;
        private string _cols;
        private string _maxcols;
        private string _rows;
        private bool _added;
        private string _maxrows;
        private bool _available;
        private string _obligatory;
        private bool _system;
        private bool _systemRequired;
        private string _url;
        private WidgetInformation _information;
        private string _configuration;
        private WidgetConfigurationData _configurationData;
        private WidgetGroups _groups;
        private string _shortname;
        private string _icon;
        #endregion

        /// <summary>
        /// Resolved once per instance when the field initializer runs; IsShortNameVisible calls
        /// into it on every read.
        /// </summary>
        private ISetting setting = DependencyServiceManager.DependencyService.Get<ISetting>();

        /// <summary>
        /// View-only text excluded from JSON, using the same ordinal early return as every string
        /// setter here.
        /// </summary>
        [JsonIgnore]
        public string LatestNewsTitleText
        {
            get { return latestnewsTitleText; }
            set
            {
                if (string.Equals (latestnewsTitleText, value, System.StringComparison.Ordinal)) return;
                latestnewsTitleText = value;
                OnPropertyChanged (nameof (LatestNewsTitleText));
            }
        }

        [JsonIgnore]
        public bool IsWidgetIconVisible
        {
            get { return _isWidgetIconVisible; }
            set
            {
                if (_isWidgetIconVisible == value) return;
                _isWidgetIconVisible = value;
                OnPropertyChanged (nameof (IsWidgetIconVisible));
            }
        }

        [JsonIgnore]
        public bool IsShortNameVisible
        {
            // The getter returns the stored preference and never _isShortNameVisible; the setter
            // only records its value and raises PropertyChanged when it differs from the last
            // value set, which makes bindings call this getter again and pick up the current
            // preference.
            get { return setting.GetWidgetShortNamePreference(); }
            set
            {
                if (_isShortNameVisible == value) return;
                SetProperty (ref _isShortNameVisible, value);
            }
        }

        [JsonIgnore]
        public string WidgetName
        {
            get
            {

                // shortname wins when it has text; otherwise information.name is used, so
                // information must be non-null whenever shortname is null or empty.
                if (string.IsNullOrEmpty (this.shortname))
                {
                    return this.information.name;
                }
                return shortname;
            }
        }

        [JsonIgnore]
        public string DisplayedWidgetIcon
        {
            // Built from id alone: id "news" gives "news.png", and a null id gives ".png"; the id
            // setter raises this property.
            get { return $"{id}.png"; }
        }

        [JsonIgnore]
        public double IconWidthAndHeight
        {
            get
            {
                // Fixed icon size that WidgetPadding subtracts three times, so changing it changes
                // the padding of every widget.
                return 36;
            }
        }

        [JsonIgnore]
        public int DistanceBetweenWidgets
        {
            get
            {
                return 20;
            }
        }





        [JsonIgnore]
        public Thickness WidgetMargin
        {
            get { return _widgetMargin; }
            set
            {
                // Thickness is a struct compared by value, so an equal margin returns early;
                // SetProperty repeats the comparison before raising WidgetMargin.
                if (_widgetMargin == value) return;
                SetProperty (ref _widgetMargin, value);
            }
        }

        [JsonIgnore]
        public double WidgetPadding
        {
            get
            {
                // Subtracts three icon widths and 60 from App.ScreenWidth and splits the rest into
                // six equal parts. Example: width 360 gives (360 - 108 - 60) / 6 = 32. The value
                // is recomputed on each read but no change is raised, so bindings keep what they
                // first read; widths under 168 give a negative result.
                return (App.ScreenWidth - (this.IconWidthAndHeight * 3.0) - 60) / 6.0;
            }
        }


        [JsonIgnore]
        public Color WidgetMainColor
        {
            get
            {
                // Needs information and information.appearance to be non-null; a null or empty
                // mainColor falls back to the default color field, anything else goes to
                // Color.FromHex as it is.
                if (string.IsNullOrEmpty (this.information.appearance.mainColor))
                {
                    return Color.FromHex (_widgetDefaultColor);
                }

                return Color.FromHex (this.information.appearance.mainColor);
            }
        }

        [JsonIgnore]
        public string WidgetBadgeCount
        {
            get { return _widgetBadgeCount; }
            set
            {
                if (string.Equals (_widgetBadgeCount, value, System.StringComparison.Ordinal)) return;
                // SetProperty stores the text and raises WidgetBadgeCount; IsWidgetBadgeVisible is
                // raised separately because its getter derives from this value.
                SetProperty (ref _widgetBadgeCount, value);

                RaisePropertyChanged (nameof (IsWidgetBadgeVisible));
            }
        }

        [JsonIgnore]
        public bool IsWidgetBadgeVisible
        {
            get
            {
                int count;
                // Visible only for text that parses as an int above zero: "3" shows the badge,
                // while "0", "-1", "", null and "9+" hide it.
                if (int.TryParse (WidgetBadgeCount, out count))
                {
                    return (count > 0 ? !string.IsNullOrEmpty (WidgetBadgeCount) : false);
                }
                return false;
            }
        }


        [JsonProperty ("id")]
        public string id
        {
            get { return _id; }
            set
            {
                if (string.Equals (_id, value, System.StringComparison.Ordinal)) return;
                _id = value;
                OnPropertyChanged (nameof (DisplayedWidgetIcon));
                OnPropertyChanged (nameof (id));
            }
        }

        /// <summary>
        /// cols, rows, maxcols and maxrows are kept as strings exactly as the JSON holds them;
        /// nothing in this class parses them.
        /// </summary>
        [JsonProperty ("cols")]
        public string cols
        {
            get { return _cols; }
            set
            {
                if (string.Equals (_cols, value, System.StringComparison.Ordinal)) return;
                _cols = value;
                OnPropertyChanged(nameof (cols));
            }
        }

        [JsonIgnore]
        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                if (_isBusy == value) return;
                SetProperty (ref _isBusy, value);

                // IsNotBusy has no setter and is the negation of IsBusy, so it must be raised here
                // or bindings to it would keep the old value.
                OnPropertyChanged (nameof (IsNotBusy));
            }
        }

        [JsonIgnore]
        public bool IsNotBusy
        {
            get { return !IsBusy; }
        }

        [JsonIgnore]
        private string _placeholderImage;

        [JsonIgnore]
        public string PlaceholderImage
        {
            get { return _placeholderImage; }
            set
            {
                if (string.Equals (_placeholderImage, value, System.StringComparison.Ordinal)) return;
                SetProperty (ref _placeholderImage, value);
            }
        }

        [JsonIgnore]
        public bool IsVisible
        {
            get { return _isVisible; }
            set
            {
                // Starts true, so a new widget is visible until this is set false.
                if (_isVisible == value) return;
                SetProperty (ref _isVisible, value);
            }
        }

        [JsonIgnore]
        public bool IsPlaceholderVisible
        {
            get
            {
                return _isPlaceholderVisible;
            }
            set
            {
                if (_isPlaceholderVisible == value) return;
                SetProperty (ref _isPlaceholderVisible, value);
            }
        }

        [JsonProperty ("maxcols")]
        public string maxcols
        {
            get { return _maxcols; }
            set
            {
                if (string.Equals (_maxcols, value, System.StringComparison.Ordinal)) return;
                _maxcols = value;
                OnPropertyChanged (nameof (maxcols));
            }
        }

        [JsonProperty ("rows")]
        public string rows
        {
            get { return _rows; }
            set
            {
                if (string.Equals (_rows, value, System.StringComparison.Ordinal)) return;
                _rows = value;
                OnPropertyChanged (nameof (rows));
            }
        }

        [JsonProperty ("added")]
        public bool added
        {
            get { return _added; }
            set
            {
                if (_added == value) return;
                _added = value;
                OnPropertyChanged (nameof (added));
            }
        }

        [JsonProperty ("maxrows")]
        public string maxrows
        {
            get { return _maxrows; }
            set
            {
                if (string.Equals (_maxrows, value, System.StringComparison.Ordinal)) return;
                _maxrows = value;
                OnPropertyChanged (nameof (maxrows));
            }
        }

        [JsonProperty ("available")]
        public bool available
        {
            get { return _available; }
            set
            {
                if (_available == value) return;
                _available = value;
                OnPropertyChanged (nameof (available));
            }
        }

        /// <summary>
        /// obligatory is a string at this level but a bool in WidgetGroupname, so each JSON value
        /// has to fit its own property type.
        /// </summary>
        [JsonProperty ("obligatory")]
        public string obligatory
        {
            get { return _obligatory; }
            set
            {
                if (string.Equals (_obligatory, value, System.StringComparison.Ordinal)) return;
                _obligatory = value;
                OnPropertyChanged (nameof (obligatory));
            }
        }

        [JsonProperty ("system")]
        public bool system
        {
            get { return _system; }
            set
            {
                if (_system == value) return;
                _system = value;
                OnPropertyChanged (nameof (system));
            }
        }

        [JsonProperty ("systemRequired")]
        public bool systemRequired
        {
            get { return _systemRequired; }
            set
            {
                if (_systemRequired == value) return;
                _systemRequired = value;
                OnPropertyChanged (nameof (systemRequired));
            }
        }

        [JsonProperty ("url")]
        public string url
        {
            get { return _url; }
            set
            {
                if (string.Equals (_url, value, System.StringComparison.Ordinal)) return;
                _url = value;
                OnPropertyChanged (nameof (url));
            }
        }

        [JsonProperty ("information")]
        public WidgetInformation information
        {
            get { return _information; }
            set
            {
                // Only replacing the whole information object notifies; WidgetInformation has no
                // Equals override, so any new instance counts as a change, while editing its
                // fields in place raises nothing for WidgetName or WidgetMainColor.
                if (object.Equals (_information, value)) return;
                _information = value;
                OnPropertyChanged (nameof (WidgetName));
                OnPropertyChanged (nameof (WidgetMainColor));
                OnPropertyChanged (nameof (information));
            }
        }

        [JsonProperty ("configuration")]
        public string configuration
        {
            get { return _configuration; }
            set
            {
                if (string.Equals (_configuration, value, System.StringComparison.Ordinal)) return;
                _configuration = value;
                OnPropertyChanged (nameof (configuration));
            }
        }

        [JsonProperty ("configurationData")]
        public WidgetConfigurationData configurationData
        {
            get { return _configurationData; }
            set
            {
                if (object.Equals (_configurationData, value)) return;
                _configurationData = value;
                OnPropertyChanged (nameof (configurationData));
            }
        }

        [JsonProperty ("groups")]
        public WidgetGroups groups
        {
            get { return _groups; }
            set
            {
                if (object.Equals (_groups, value)) return;
                _groups = value;
                OnPropertyChanged (nameof (groups));
            }
        }

        [JsonProperty ("shortname")]
        public string shortname
        {
            get { return _shortname; }
            set
            {
                if (string.Equals (_shortname, value, System.StringComparison.Ordinal)) return;
                _shortname = value;
                // WidgetName prefers shortname, so it has to be refreshed whenever shortname
                // changes.
                OnPropertyChanged (nameof (WidgetName));
                OnPropertyChanged (nameof (shortname));
            }
        }

        [JsonProperty ("icon")]
        public string icon
        {
            get { return _icon; }
            set
            {
                if (string.Equals (_icon, value, System.StringComparison.Ordinal)) return;
                _icon = value;
                OnPropertyChanged (nameof (icon));
            }
        }
    }

    /// <summary>
    /// With OptIn only members marked JsonProperty take part in reading and writing JSON.
    /// </summary>
    [JsonObject (MemberSerialization.OptIn)]
    public class WidgetInformation
    {
        [JsonProperty ("version")]
        public string version { get; set; }

        [JsonProperty ("name")]
        public string name { get; set; }

        [JsonProperty ("link")]
        public string link { get; set; }

        [JsonProperty ("title")]
        public string title { get; set; }

        [JsonProperty ("description")]
        public WidgetInformationDescription description { get; set; }

        /// <summary>
        /// appearance is typed as WidgetInformationDescription, so its mainColor is what
        /// WidgetMainColor reads, and image or html are filled too if the appearance object carries
        /// them.
        /// </summary>
        [JsonProperty ("appearance")]
        public WidgetInformationDescription appearance { get; set; }
    }

    [JsonObject (MemberSerialization.OptIn)]
    public class WidgetInformationDescription
    {
        [JsonProperty ("image")]
        public string image { get; set; }

        [JsonProperty ("html")]
        public string html { get; set; }

        [JsonProperty ("mainColor")]
        public string mainColor { get; set; }
    }

    [JsonObject (MemberSerialization.OptIn)]
    public class WidgetInformationAppearance
    {
        [JsonProperty ("textAppearance")]
        public string textAppearance { get; set; }

        [JsonProperty ("mainColor")]
        public string mainColor { get; set; }
    }

    [JsonObject (MemberSerialization.OptIn)]
    public class WidgetConfigurationData
    {
        [JsonProperty ("configelementname")]
        public string configelementname { get; set; }
    }

    [JsonObject (MemberSerialization.OptIn)]
    public class WidgetGroups
    {
        [JsonProperty ("configelementname")]
        public string configelementname { get; set; }

        /// <summary>
        /// groupname is a single object holding two flags, not a list.
        /// </summary>
        [JsonProperty ("groupname")]
        public WidgetGroupname groupname { get; set; }
    }

    [JsonObject (MemberSerialization.OptIn)]
    public class WidgetGroupname
    {
        /// <summary>
        /// The JSON key is exactly "avaiable"; it must match the payload's spelling for the flag to
        /// be read.
        /// </summary>
        [JsonProperty ("avaiable")]
        public bool avaiable { get; set; }

        [JsonProperty ("obligatory")]
        public bool obligatory { get; set; }
    }
}
