/*
 * Holds one client as bindable properties: an id, first and last name, and an image, read from
 * JSON under different keys than the property names. The two name setters also announce
 * formattedName, which joins the names with a space on each read. IsSelected is client-side state
 * kept out of JSON and stored through Prism's SetProperty.
 */
using System;
using Newtonsoft.Json;
using Prism.Mvvm;

namespace One
{
    public class KlientDto : BindableBase
    {
        [JsonIgnore]
        private bool _isSelected;

        #region Fields

        private const long serialVersionUID = 1L;

        #endregion



        #region JSONProperties

        /// <summary>
        /// The JSON key is "patientId", while the property is id, so both sides must keep this
        /// mapping.
        /// </summary>
        [JsonProperty("patientId")]
        public long id
        {
            get => this._id;
            set
            {
                if (this._id == value)
                {
                    return;
                }
                this._id = value;
                this.OnPropertyChanged(PropertyChangedArgs.id);
            }
        }
        private long _id;

        [JsonProperty("firstname")]

        public string vorname
        {
            get => this._vorname;
            set
            {
                if (string.Equals(this._vorname, value, StringComparison.Ordinal))
                {
                    return;
                }
                this._vorname = value;
                // formattedName is computed from both names, so each name setter announces it
                // before announcing itself.
                this.OnPropertyChanged(PropertyChangedArgs.formattedName);
                this.OnPropertyChanged(PropertyChangedArgs.vorname);
            }
        }
        private string _vorname;

        [JsonProperty("lastname")]

        public string nachname
        {
            get => this._nachname;
            set
            {
                if (string.Equals(this._nachname, value, StringComparison.Ordinal))
                {
                    return;
                }
                this._nachname = value;
                this.OnPropertyChanged(PropertyChangedArgs.formattedName);
                this.OnPropertyChanged(PropertyChangedArgs.nachname);
            }
        }
        private string _nachname;

        [JsonProperty("image")]
        public string image
        {
            get => this._image;
            set
            {
                if (string.Equals(this._image, value, StringComparison.Ordinal))
                {
                    return;
                }
                this._image = value;
                this.OnPropertyChanged(PropertyChangedArgs.image);
            }
        }
        private string _image;

        #endregion



        #region NonJSONProperties

        /// <summary>
        /// Null parts become empty in the interpolation. A set vorname with a null nachname yields
        /// the first name plus a trailing space, and both null yield a single space.
        /// </summary>
        [JsonIgnore]
        public string formattedName => $"{this.vorname} {this.nachname}";

        [JsonIgnore]
        public bool IsSelected
        {
            get => this._isSelected;
            set
            {
                if (this._isSelected == value)
                {
                    return;
                }
                // SetProperty raises the notification under the name "IsSelected" through the
                // caller-name argument.
                SetProperty(ref _isSelected, value);
            }
        }

        #endregion
    }
}
