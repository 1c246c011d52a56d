/*
 * Bindable state for one page of the group-creation carousel. It holds the services a page needs
 * (logger, navigation, websocket, events, dialogs, chat REST) next to the form values: users,
 * patients, group name, first message, image and event time. Each setter returns early when the
 * value is unchanged, then raises PropertyChanged through OnPropertyChanged or Prism's
 * SetProperty, so bindings update only on real changes. The commands are never created here and
 * must be assigned from outside. IsAllgemeineGruppe is derived from IsUebergabebuch, and its
 * change notice is raised by that setter.
 */
using System;
using System.Collections.ObjectModel;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Logging;
using Prism.Navigation;
using Prism.Events;
using Prism.Services;
using Xamarin.Forms;
using Mitaro3Toolkit;

namespace One
{
    public class GroupCarouselViewPageItem : BindableBase
    {
        private ObservableCollection<UserDto> _users;
        private DelegateCommand _alleCommand;
        private DelegateCommand _niemandCommand;
        private string _participants ;
        private DelegateCommand _addImageCommand;

        private string _pageName;
        /// <summary>
        /// The ordinal comparison is case-sensitive, so changing "a" to "A" counts as a change and
        /// notifies, while assigning the same string again raises nothing.
        /// </summary>
        public string pageName
        {
            get => _pageName;
            set
            {
                if (string.Equals(_pageName, value, StringComparison.Ordinal))
                {
                    return;
                }
                _pageName = value;
                OnPropertyChanged();
            }
        }

        private string _gruppenname;
        private string _ersteMessage;
        private ImageSource _imageButtonAddGroup;

        private ILoggerFacade _mitaroLogger;
        /// <summary>
        /// The service properties notify like the form fields. object.Equals treats two nulls as
        /// equal and otherwise uses the instance's Equals, which is reference equality unless
        /// overridden.
        /// </summary>
        public ILoggerFacade mitaroLogger
        {
            get => _mitaroLogger;
            set 
            {
                if (object.Equals(_mitaroLogger, value))
                {
                    return;
                }
                _mitaroLogger = value;
                OnPropertyChanged();
            }
        }

        private INavigationService _navigationService;
        public INavigationService navigationService
        {
            get => _navigationService;
            set 
            {
                if (object.Equals(_navigationService, value))
                {
                    return;
                }
                _navigationService = value;
                OnPropertyChanged();
            }
        }

        private IWebsocketManager _websocketManager;
        public IWebsocketManager websocketManager
        {
            get => _websocketManager;
            set 
            {
                if (object.Equals(_websocketManager, value))
                {
                    return;
                }
                _websocketManager = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Backing field for IsEreigniszeitpunktChecked. Several backing fields are declared away
        /// from their properties, which C# allows.
        /// </summary>
        private bool _isEreigniszeitpunktChecked;

        private IEventAggregator _eventAggregator;
        public IEventAggregator eventAggregator
        {
            get => _eventAggregator;
            set 
            {
                if (object.Equals(_eventAggregator, value))
                {
                    return;
                }
                _eventAggregator = value;
                OnPropertyChanged();
            }
        }

        private IPageDialogService _dialogService;
        public IPageDialogService dialogService
        {
            get => _dialogService;
            set 
            {
                if (object.Equals(_dialogService, value))
                {
                    return;
                }
                _dialogService = value;
                OnPropertyChanged();
            }
        }

        private IChatRestful _chatRestful;
        public IChatRestful chatRestful
        {
            get => _chatRestful;
            set 
            {
                if (object.Equals(_chatRestful, value))
                {
                    return;
                }
                _chatRestful = value;
                OnPropertyChanged();
            }
        }

        private bool _isUebergabebuch;
        private ObservableCollection<UserDto> _allUsers;
        /// <summary>
        /// Every user of the add-participants page, also those its search hides: the group is
        /// created with the selected ones of this list.
        /// </summary>
        public ObservableCollection<UserDto> AllUsers
        {
            get => _allUsers;
            set => SetProperty(ref _allUsers, value);
        }

        /// <summary>
        /// Collections are compared by reference. Assigning a new collection notifies, but adding
        /// or removing items does not pass through this setter, and ObservableCollection raises its
        /// own CollectionChanged for that.
        /// </summary>
        public ObservableCollection<UserDto> Users
        {
            get => _users;
            set
            {
                // The guard reads the Users getter, which returns _users. SetProperty would skip
                // an equal value anyway, so the guard only returns earlier.
                if (object.Equals(Users, value))
                {
                    return;
                }

                SetProperty(ref _users, value);
            }
        }

        private bool _isNoResults;

        /// <summary>
        /// The backing field _isDataNotAvailable is declared further down. It defaults to false
        /// until a caller sets it.
        /// </summary>
        public bool IsDataNotAvailable { 
            get => _isDataNotAvailable;
            set
            {
                if (_isDataNotAvailable == value)
                {
                    return;
                }

                SetProperty(ref _isDataNotAvailable, value);
            }
        }

        /// <summary>
        /// Only the property is stored here. The command's execute logic comes from whoever assigns
        /// it.
        /// </summary>
        public DelegateCommand AlleCommand
        {
            get => _alleCommand;
            set
            {
                if (object.Equals(_alleCommand, value))
                {
                    return;
                }

                SetProperty(ref _alleCommand, value);
            }
        }

        public DelegateCommand NiemandCommand
        {
            get => _niemandCommand;
            set
            {
                if (object.Equals(_niemandCommand, value))
                {
                    return;
                }

                SetProperty(ref _niemandCommand, value);
            }
        }

        /// <summary>
        /// Participants is a plain string. An ordinal comparison decides whether the new value
        /// differs.
        /// </summary>
        public string Participants
        {
            get => _participants;
            set
            {
                if (string.Equals(_participants, value, StringComparison.Ordinal))
                {
                    return;
                }

                SetProperty(ref _participants, value);
            }
        }

        public bool IsNoResults { 
            get => _isNoResults;
            set
            {
                if (_isNoResults == value)
                {
                    return;
                }

                SetProperty(ref _isNoResults, value);
            }
        }

        public DelegateCommand AddImageCommand
        {
            get => _addImageCommand;
            set
            {
                if (object.Equals(_addImageCommand, value))
                {
                    return;
                }

                SetProperty(ref _addImageCommand, value);
            }
        }

        public string Gruppenname
        {
            get => _gruppenname;
            set
            {
                if (string.Equals(_gruppenname, value, StringComparison.Ordinal))
                {
                    return;
                }

                SetProperty(ref _gruppenname, value);
            }
        }

        public string ErsteMessage
        {
            get => _ersteMessage;
            set
            {
                if (string.Equals(_ersteMessage, value, StringComparison.Ordinal))
                {
                    return;
                }


                SetProperty(ref _ersteMessage, value);
            }
        }

        /// <summary>
        /// The image source for the add-group button. The same ImageSource instance assigned again
        /// raises nothing.
        /// </summary>
        public ImageSource ImageButtonAddGroup
        {
            get => _imageButtonAddGroup;
            set
            {
                if (object.Equals(_imageButtonAddGroup, value))
                {
                    return;
                }

                SetProperty(ref _imageButtonAddGroup, value);
            }
        }

        public bool IsEreigniszeitpunktChecked { 
            get => _isEreigniszeitpunktChecked;
            set
            {
                if (_isEreigniszeitpunktChecked == value)
                {
                    return;
                }

                SetProperty(ref _isEreigniszeitpunktChecked, value);
            }
        }

        
        /// <summary>
        /// Also raises the change for IsAllgemeineGruppe, which has no setter of its own. Without
        /// this line, bindings to it would keep a stale value. For example, setting true here makes
        /// IsAllgemeineGruppe read false, and both notifications fire.
        /// </summary>
        public bool IsUebergabebuch { 
            get => _isUebergabebuch;
            set
            {
                if (_isUebergabebuch == value)
                {
                    return;
                }

                SetProperty(ref _isUebergabebuch, value);
                OnPropertyChanged("IsAllgemeineGruppe");
            }
        }

        /// <summary>
        /// Always the negation of IsUebergabebuch. Because the bool defaults to false, a fresh item
        /// reports true here.
        /// </summary>
        public bool IsAllgemeineGruppe
        {
            get { return !_isUebergabebuch; }
        }

        private bool _isBusy;
        public bool IsBusy { 
            get => _isBusy;
            set
            {
                if (_isBusy == value)
                {
                    return;
                }

                SetProperty(ref _isBusy, value);
            }
        }

        private bool _isDataNotAvailable;

        /// <summary>
        /// Compared with object.Equals, so a different KlientDto instance notifies unless KlientDto
        /// overrides Equals.
        /// </summary>
        private KlientDto _selectedPatient;
        public KlientDto SelectedPatient
        {
            get => _selectedPatient;
            set
            {
                if (object.Equals(_selectedPatient, value))
                {
                    return;
                }

                SetProperty(ref _selectedPatient, value);
            }
        }

        /// <summary>
        /// The media file picked for the group image, if any. It stays null until a caller assigns
        /// one.
        /// </summary>
        private Plugin.Media.Abstractions.MediaFile _groupMediaFile;
        public Plugin.Media.Abstractions.MediaFile GroupMediaFile
        {
            get => _groupMediaFile;
            set
            {
                if (object.Equals(_groupMediaFile, value))
                {
                    return;
                }

                SetProperty(ref _groupMediaFile, value);
            }
        }

        private ObservableCollection<KlientDto> _patienten;
        public ObservableCollection<KlientDto> Patienten
        {
            get => _patienten;
            set
            {
                if (object.Equals(Patienten, value))
                {
                    return;
                }

                SetProperty(ref _patienten, value);
            }
        }

        /// <summary>
        /// DateTime.Equals compares ticks only, so two values with the same ticks but a different
        /// Kind count as equal and do not notify. The default is DateTime.MinValue.
        /// </summary>
        private DateTime _ereigniszeitpunkt;
        public DateTime Ereigniszeitpunkt
        {
            get => _ereigniszeitpunkt;
            set
            {
                if (_ereigniszeitpunkt.Equals(value))
                {
                    return;
                }

                SetProperty(ref _ereigniszeitpunkt, value);
            }
        }

        /// <summary>
        /// The time of day is kept apart from the date above. It defaults to TimeSpan.Zero, and
        /// combining the two is left to the caller.
        /// </summary>
        private TimeSpan _ereigniszeitpunktTime;
        public TimeSpan EreigniszeitpunktTime
        {
            get => _ereigniszeitpunktTime;
            set
            {
                if (_ereigniszeitpunktTime.Equals(value))
                {
                    return;
                }

                SetProperty(ref _ereigniszeitpunktTime, value);
            }
        }

        private string _infoTitle;
        public string InfoTitle
        {
            get => _infoTitle;
            set
            {
                if (string.Equals(_infoTitle, value, StringComparison.Ordinal))
                {
                    return;
                }

                SetProperty(ref _infoTitle, value);
            }
        }

        private string _selectedSegmentedButtonTitle;
        public string SelectedSegmentedButtonTitle
        {
            get => _selectedSegmentedButtonTitle;
            set
            {
                if (string.Equals(_selectedSegmentedButtonTitle, value, StringComparison.Ordinal))
                {
                    return;
                }

                SetProperty(ref _selectedSegmentedButtonTitle, value);
            }
        }

        /// <summary>
        /// Typed as object, so any binding context can be stored. Object.Equals decides whether it
        /// changed.
        /// </summary>
        private object _parentBindingContext;
        public object ParentBindingContext
        {
            get => _parentBindingContext;
            set
            {
                if (Object.Equals(_parentBindingContext, value))
                {
                    return;
                }

                SetProperty(ref _parentBindingContext, value);
            }
        }
    }
}
