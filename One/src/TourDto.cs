/*
 * Bindable tour model. Newtonsoft fills bezeichnung, kuerzel, chats and tourId from JSON. The day
 * and lastRefresh properties are client-only: they are never read from or written to JSON.
 * formattedTitle is computed from day and kuerzel, so the setters of those two also raise a change
 * for formattedTitle. This lets bound views refresh the title without it having a setter.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Prism.Mvvm;

namespace One {
    public class TourDto : BindableBase {
        /// <summary>
        /// Each backing field is written only by its setter, so every change raises
        /// PropertyChanged.
        /// </summary>
        private string _bezeichnung;
        private string _kuerzel;
        private List<ChatDto> _chats;
        private long _tourId;

        private string _day;
        private long _lastRefresh;

        [JsonProperty("bezeichnung")]
        public string bezeichnung {
            get => _bezeichnung;
            set {
                // An ordinal comparison counts a case-only change as a change. Setting null over
                // null returns early and raises nothing.
                if (String.Equals(_bezeichnung, value, StringComparison.Ordinal)) return;
                _bezeichnung = value;
                OnPropertyChanged(nameof(bezeichnung));

            }
        }

        [JsonProperty("kuerzel")]
        public string kuerzel {
            get => _kuerzel;
            set {
                if (String.Equals(_kuerzel, value, StringComparison.Ordinal)) return;
                _kuerzel = value;
                // formattedTitle ends with kuerzel, so bindings to it must refresh too.
                OnPropertyChanged(nameof(formattedTitle));
                OnPropertyChanged(nameof(kuerzel));
            }
        }

        [JsonProperty("chats")]
        public List<ChatDto> chats {
            get => _chats;
            set {
                // For a List, Equals is reference equality. A new list with the same items still
                // raises a change, while adding to the current list in place raises nothing.
                if (Equals(chats, value)) return;
                _chats = value;
                OnPropertyChanged(nameof(chats));
            }
        }

        [JsonProperty("tourId")]
        public long tourId {
            get => _tourId;
            set {
                if (_tourId == value) return;
                _tourId = value;
                OnPropertyChanged(nameof(tourId));
            }
        }

        // tomorrow today  dayAfterTomorrow
        [JsonIgnore]
        public String day {
            get => _day;
            set {
                if (String.Equals(_day, value, StringComparison.Ordinal)) return;
                _day = value;
                // formattedTitle is derived from day, so its binding is refreshed first.
                OnPropertyChanged(nameof(formattedTitle));
                OnPropertyChanged(nameof(day));
            }
        }

        [JsonIgnore]
        public long lastRefresh {
            get => _lastRefresh;
            set {
                if (_lastRefresh == value) return;
                _lastRefresh = value;
                OnPropertyChanged(nameof(lastRefresh));
            }
        }

        /// <summary>
        /// formattedTitle is recomputed on every read from DateTime.Today. No event fires when the
        /// calendar day rolls over, so bound views keep the old text until day or kuerzel changes.
        /// </summary>
        [JsonIgnore]
        public string formattedTitle {
            get {
                var date = new DateTime();
                // The switch matches only these three exact strings, the same keys
                // TourenansichtDto uses. Any other value, including null, returns the error text.
                switch (day) {
                    case "today":
                        date = DateTime.Today.Date;
                        break;
                    case "tomorrow":
                        date = DateTime.Today.Date.AddDays(1);
                        break;
                    case "dayAfterTomorrow":
                        date = DateTime.Today.Date.AddDays(2);
                        break;
                    default:
                        return "Error: Date not found!";
                }

                // With day "tomorrow" and kuerzel "T1", the result is tomorrow's date as two-digit
                // day, two-digit month and four-digit year, followed by a space and "T1". The dots
                // in the format are literal characters.
                return $"{date.ToString("dd.MM.yyyy")} {kuerzel}";
            }
        }
    }
}
