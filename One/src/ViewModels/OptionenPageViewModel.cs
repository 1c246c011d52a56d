/*
 * Backs the options screen: the constructor builds the list of option labels, the three
 * login-frequency choices and the widget short-name switch, and wires one command per action.
 * Destructive actions (deleting the database, clearing sync data and cached files) ask for
 * confirmation, toggle IsBusy around the work and announce success through Prism's event
 * aggregator for other parts of the app. The login-frequency and widget choices are read from and
 * written to the shared settings object, so they outlive this view model. Sending logs zips the
 * log and hands it to the platform mail composer together with device details.
 */
using System;
using System.Collections.Generic;
using Mitaro3Toolkit;
using Prism.Commands;
using Prism.Events;
using Prism.Logging;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services;
using Plugin.Messaging;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace One.ViewModels
{
    public class OptionenPageViewModel : BindableBase, INavigationAware
    {
        DelegateCommand _deleteDbCommand;
        DelegateCommand _resetSyncDatumCommand;
        DelegateCommand _sendLogsCommand;
        DelegateCommand _showArchivedChatsCommand;
        DelegateCommand _inviteContactsCommand;
        DelegateCommand _showBenutzerinformationenCommand;

        private List<OptionenDto> _optionen;

        private IPageDialogService _dialogService;
        private ILocalDataManager _localDataManager;
        private IEventAggregator _eventAggregator;
        private IMitaroLogger _mitaroLogger;
        private INavigationService _navigationService;

        readonly ILogoutManager _logoutManager;
        readonly ICurrentUserinfoManager _currentUserinfoManager;

        /// <summary>
        /// Settings and account information are fetched from the singleton on every access rather
        /// than kept in a field.
        /// </summary>
        private ISetting _setting => Singletons.Instance.Setting;
        private IAccountInformation _accountInformation => Singletons.Instance.AccountInformation;

        bool _isBusy;

        AnmeldehaeufigkeitDto _selectedAnmeldehaeufigkeit;
        public AnmeldehaeufigkeitDto SelectedAnmeldehaeufigkeit
        {
            // Each read builds a new, selected dto from the saved login preference and falls back
            // to IMMER when no preference is saved.
            get
            {
                AnmeldehaeufigkeitDto frequence = new AnmeldehaeufigkeitDto();
                frequence.IsSelected = true;
                frequence.LoginFrequency = _setting.GetLoginPreference();
                if (frequence.LoginFrequency == null)
                {
                    frequence.LoginFrequency = LoginFrequencyEnm.IMMER;
                }
                return frequence;
            }
            set
            {
                // Compared with the value last assigned through this setter, not with the
                // preference the getter reports.
                if (Equals(_selectedAnmeldehaeufigkeit, value)) return;


                // The preference key goes to account information asynchronously on the main
                // thread, while the local setting below is written at once; the setter does not
                // wait for the first, so the change is announced before that store completes.
                Device.BeginInvokeOnMainThread(async () => {
                    await _accountInformation.StoreLoginPreference(value.LoginFrequency.Key);
                });

                _setting.SetLoginPreference(value.LoginFrequency);

                SetProperty(ref _selectedAnmeldehaeufigkeit, value);
                
            }
        }

        string _versionstext;

        public List<OptionenDto> Optionen
        {
            get { return _optionen; }
            set
            {
                // List equality here is by reference, so only assigning a different list instance
                // raises a change.
                if (Equals(Optionen, value)) return;
                SetProperty(ref _optionen, value);
            }
        }

        private List<AnmeldehaeufigkeitDto> _anmeldehaeufigkeiten;
        public List<AnmeldehaeufigkeitDto> Anmeldehaeufigkeiten
        {
            get { return _anmeldehaeufigkeiten; }
            set
            {
                if (Equals(Anmeldehaeufigkeiten, value)) return;
                SetProperty(ref _anmeldehaeufigkeiten, value);
            }
        }

        public DelegateCommand DeleteDbCommand
        {
            get { return _deleteDbCommand; }
            set
            {
                if (Equals(_deleteDbCommand, value)) return;
                SetProperty(ref _deleteDbCommand, value);
            }
        }

        public DelegateCommand ResetSyncDatumCommand
        {
            get { return _resetSyncDatumCommand; }
            set
            {
                if (Equals(_resetSyncDatumCommand, value)) return;
                SetProperty(ref _resetSyncDatumCommand, value);
            }
        }

        public DelegateCommand SendLogsCommand
        {
            get { return _sendLogsCommand; }
            set
            {
                if (Equals(_sendLogsCommand, value)) return;
                SetProperty(ref _sendLogsCommand, value);
            }
        }

        public DelegateCommand ShowArchivedChatsCommand
        {
            get { return _showArchivedChatsCommand; }
            set
            {
                if (Equals(_showArchivedChatsCommand, value)) return;
                SetProperty(ref _showArchivedChatsCommand, value);
            }
        }

        public DelegateCommand InviteContactsCommand
        {
            get { return _inviteContactsCommand; }
            set
            {
                if (Equals(_inviteContactsCommand, value)) return;
                SetProperty(ref _inviteContactsCommand, value);
            }
        }

        public DelegateCommand ShowBenutzerinformationenCommand
        {
            get { return _showBenutzerinformationenCommand; }
            set
            {
                if (Equals(_showBenutzerinformationenCommand, value)) return;
                SetProperty(ref _showBenutzerinformationenCommand, value);
            }
        }

        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                if (_isBusy == value)
                {
                    return;
                }

                SetProperty(ref _isBusy, value);
            }
        }

        public string Versionstext
        {
            get { return _versionstext; }
            set
            {
                if (string.Equals(_versionstext, value, StringComparison.Ordinal)) return;
                SetProperty(ref _versionstext, value);
            }
        }

        bool _isShortnameSelected;
        public bool IsShortnameSelected
        {
            get { return _isShortnameSelected; }
            set
            {
                if (_isShortnameSelected == value) return;
                SetProperty(ref _isShortnameSelected, value);
            }
        }

        /// <summary>
        /// The logger argument must be a MitaroLogger; it is cast and unwrapped with getLogger, and
        /// any other implementation makes the cast throw. The logout and user-info managers come
        /// from their singletons rather than from injection.
        /// </summary>
        public OptionenPageViewModel(IPageDialogService dialogService, IEventAggregator eventAggregator, ILoggerFacade mitaroLogger, INavigationService navigationService)
        {
            this._dialogService = dialogService;
            this._eventAggregator = eventAggregator;
            this._mitaroLogger = ((MitaroLogger)mitaroLogger).getLogger();
            this._navigationService = navigationService;

            DeleteDbCommand = new DelegateCommand(DeleteDb);
            ResetSyncDatumCommand = new DelegateCommand(ResetSyncDatum);
            SendLogsCommand = new DelegateCommand(SendLogsAndDb);
            ShowArchivedChatsCommand = new DelegateCommand(ShowArchivedChats);
            InviteContactsCommand = new DelegateCommand(InviteContacts);
            ShowBenutzerinformationenCommand = new DelegateCommand(ShowBenutzerinformationen);
            _logoutManager = LogoutManager.Instance;
            _currentUserinfoManager = CurrentUserinfoManager.Instance;

            _localDataManager = new SqliteLocalDataManager(_mitaroLogger);
            CommonUtils.DependencyService = DependencyServiceManager.DependencyService;

            // The label takes the form "Version: <name> (Build <code>)".
            Versionstext = "Version: " + CommonUtils.getAppVersionName() + " (Build " + CommonUtils.getAppVersionCode() + ")";

            // Each list and flag is read only once here; later changes to the user's group or to
            // the settings made elsewhere do not update this instance.
            FillOptionen();
            FillAnmeldehaeufigkeit();
            FillWidgetShortname();

        }

        private void FillWidgetShortname()
        {
            IsShortnameSelected = _setting.GetWidgetShortNamePreference();
        }

        private void FillOptionen()
        {
            // Entries are added in a fixed order: send logs, delete database, reset sync date,
            // invite users for admins only, then user information. A non-admin therefore sees four
            // entries and an admin five.
            Optionen = new List<OptionenDto>();

            OptionenDto optionenDto = new OptionenDto();
            optionenDto.Bezeichnung = AppResources.send_logdata;
            Optionen.Add(optionenDto);

            optionenDto = new OptionenDto();
            optionenDto.Bezeichnung = AppResources.delete_db;
            Optionen.Add(optionenDto);

            optionenDto = new OptionenDto(); optionenDto.Bezeichnung = AppResources.reset_sync_date;
            Optionen.Add(optionenDto);

            //nur Admins können Benutzer einladen
            UserinfoDto currentUser = _currentUserinfoManager.CurrentUserinfo;
            // The null-conditional chain treats a missing user or group as not admin, since null
            // == true is false.
            if (currentUser?.Group?.Admin == true)
            {
                optionenDto = new OptionenDto(); optionenDto.Bezeichnung = AppResources.benutzer_einladen;
                Optionen.Add(optionenDto);
            }
            optionenDto = new OptionenDto();
            optionenDto.Bezeichnung = AppResources.benutzerinformationen;
            Optionen.Add(optionenDto);
        }

        private void FillAnmeldehaeufigkeit()
        {
            // Builds the three choices IMMER, TAEGLICH and EINMAL and marks the one whose key
            // matches the current preference; IMMER is also marked when there is no selection.
            // Example: a saved TAEGLICH preference marks only the second entry.
            Anmeldehaeufigkeiten = new List<AnmeldehaeufigkeitDto>();

            AnmeldehaeufigkeitDto dto = new AnmeldehaeufigkeitDto();
            dto.LoginFrequency = LoginFrequencyEnm.IMMER;
            if (SelectedAnmeldehaeufigkeit == null || SelectedAnmeldehaeufigkeit.LoginFrequency.Key == LoginFrequencyEnm.IMMER.Key)
            {
                dto.IsSelected = true;
            }
            else
            {
                dto.IsSelected = false;
            }
            Anmeldehaeufigkeiten.Add(dto);

            dto = new AnmeldehaeufigkeitDto();
            dto.LoginFrequency = LoginFrequencyEnm.TAEGLICH;
            if (SelectedAnmeldehaeufigkeit != null && SelectedAnmeldehaeufigkeit.LoginFrequency.Key == LoginFrequencyEnm.TAEGLICH.Key)
            {
                dto.IsSelected = true;
            }
            else
            {
                dto.IsSelected = false;
            }
            Anmeldehaeufigkeiten.Add(dto);

            dto = new AnmeldehaeufigkeitDto();
            dto.LoginFrequency = LoginFrequencyEnm.EINMAL;
            if (SelectedAnmeldehaeufigkeit != null && SelectedAnmeldehaeufigkeit.LoginFrequency.Key == LoginFrequencyEnm.EINMAL.Key)
            {
                dto.IsSelected = true;
            }
            else
            {
                dto.IsSelected = false;
            }
            Anmeldehaeufigkeiten.Add(dto);
        }

        async void DeleteDb()
        {
            // Nothing happens unless the user confirms with the yes button.
            if (await _dialogService.DisplayAlertAsync(AppResources.achtung, AppResources.abfrage_del_db, AppResources.ja, AppResources.nein))
            {
                _mitaroLogger.Info("Datenbank löschen bestätigt");
                IsBusy = true;

                // IsBusy is cleared as soon as deletion returns, before any dialog appears.
                bool result = await _localDataManager.deleteDatabase();
                IsBusy = false;
                if (result)
                {
                    // DATABASE_DELETED is published only on success and before the success dialog,
                    // so subscribers react while the dialog is still open.
                    _eventAggregator.GetEvent<DatabaseMessages>().Publish("DATABASE_DELETED");
                    await _dialogService.DisplayAlertAsync(AppResources.information, AppResources.success_del_db, "OK");
                }
                else
                {
                    await _dialogService.DisplayAlertAsync(AppResources.fehler, AppResources.error_del_db, "OK");
                }
            }
        }

        async void ResetSyncDatum()
        {
            if (await _dialogService.DisplayAlertAsync(AppResources.achtung, AppResources.abfrage_reset_sync_datum, AppResources.ja, AppResources.nein))
            {
                _mitaroLogger.Info("Cache leeren bestätigt");
                IsBusy = true;

                // The web-service log is deleted first; the public and private document
                // directories are emptied afterwards whatever its result, and only the log result
                // decides which dialog appears.
                bool result = await _localDataManager.deleteWebserviceLog();

                CommonUtils.emptyDirectory(CommonUtils.getPublicDocumentsPath());
                CommonUtils.emptyDirectory(CommonUtils.getDocumentsPath());
                IsBusy = false;
                if (result)
                {
                    await _dialogService.DisplayAlertAsync(AppResources.information, AppResources.success_reset_sync_datum, "OK");
                    // CACHE_EMPTIED is published only after the user dismisses the success dialog,
                    // unlike DATABASE_DELETED above.
                    _eventAggregator.GetEvent<CommonMessages>().Publish("CACHE_EMPTIED");
                }
                else
                {
                    await _dialogService.DisplayAlertAsync(AppResources.fehler, AppResources.error_reset_sync_datum, "OK");
                }
            }
        }

        void SendLogsAndDb()
        {
                String[] recipients = new String[1];
                String adresse;
                String body = "";
                String emulator = "";
                String learningCase = "One Log Datei";

                IsBusy = true;

                // Devices that cannot send mail get a notice, and the method stops before any log
                // archive is created.
                if (!CrossMessaging.Current.EmailMessenger.CanSendEmail)
                {
                    IsBusy = false;
                    _dialogService.DisplayAlertAsync("Information", "Ihr Gerät unterstützt keinen Email Versand", "OK");
                    return;
                }

                String fileLog;

                // The zip is created before the platform check, so it also exists when an
                // unsupported platform returns below.
                fileLog = _mitaroLogger.createLogAsZipFile();

            // Only Android and iOS continue; both use the same recipient and differ only in the
            // platform label put into the mail body. Every other platform clears IsBusy, shows a
            // notice and returns.
            if (Device.RuntimePlatform == "Android")
                {
                    adresse = "support@vendor.example";
                    recipients[0] = adresse;
                    emulator = "Android";
                }
                else if (Device.RuntimePlatform == "iOS")
                {
                    adresse = "support@vendor.example";
                    recipients[0] = adresse;
                    emulator = "iOS";
                }
                else
                {
                    IsBusy = false;
                    _dialogService.DisplayAlertAsync("Information", "Plattform wird nicht unterstützt", "OK");
                    return;
                }

                body = "Sehr geehrte Damen und Herren,\nanbei die Log-Dateien von meinem " + emulator + " Gerät.";
                body = body + "\nAnwendungsversion: " + CommonUtils.getAppVersionName();

                if (Device.RuntimePlatform == "Android")
                {
                    body = body + "\nAndroid Version: " + CommonUtils.getOSVersion();
                }
                else
                {
                    // This branch covers iOS alone, because every other platform has already
                    // returned above.
                    body = body + "\niOS Version: " + CommonUtils.getOSVersion();
                }

                body = body + "\nHardware: " + CommonUtils.getDeviceModel();
                body = body + "\nFreier Speicher: " + CommonUtils.getFreeMemory();
                body = body + "\nTotaler Speicher: " + CommonUtils.getTotalMemory();
                body = body + "\nMaximaler Speicher: " + CommonUtils.getMaxMemory();
                body = body + "\nProzessoren: " + CommonUtils.getAvailableProcessors();
                // The date is local time, written as day.month.year with a 24-hour clock.
                body = body + "\nDatum: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");

                    IsBusy = false;

                // The app-wide _skipLogin flag is set before the mail composer is opened.
                App._skipLogin = true;

            // The composer is started without awaiting it; the mail carries the fixed subject, the
            // assembled body, one To and one Cc recipient, and the zip file as its only
            // attachment.
            Xamarin.Essentials.Email.ComposeAsync(new Xamarin.Essentials.EmailMessage
            {
                Subject = "" + learningCase,
                Body = body,
                Cc = new List<string>() { "developer@vendor.example" },
                To = new List<string>(recipients),
                Attachments = new List<EmailAttachment> { new EmailAttachment(fileLog) }
            });
            
        }

        private async void ShowArchivedChats()
        {
            NavigationParameters parameter = new NavigationParameters();
            // ChatsPhonePage receives PARAM_IS_ARCHIVCHATS set to true; navigation is non-modal
            // and unanimated.
            parameter.Add("PARAM_IS_ARCHIVCHATS", true);
            await _navigationService.NavigateAsync("ChatsPhonePage",parameter, false, false);
        }

        private async void InviteContacts()
        {
            await _navigationService.NavigateAsync("InviteContactsPage", null, false, false);
        }

        /// <summary>
        /// Marks the item whose LoginFrequency key matches and clears all others; assigning the
        /// match to SelectedAnmeldehaeufigkeit is what stores the preference. A null argument or a
        /// key with no match stores nothing.
        /// </summary>
        public void OnAnmeldehaeufigkeitSelected(AnmeldehaeufigkeitDto anmeldehaeufigkeitDto)
        {
            if (anmeldehaeufigkeitDto != null)
            {
                foreach (var item in Anmeldehaeufigkeiten)
                {
                    if (item.LoginFrequency.Key == anmeldehaeufigkeitDto.LoginFrequency.Key)
                    {
                        item.IsSelected = true;
                        SelectedAnmeldehaeufigkeit = anmeldehaeufigkeitDto;
                    }
                    else
                    {
                        item.IsSelected = false;
                    }
                }
            }
        }

        private async void ShowBenutzerinformationen()
        {
            // Navigation failures are logged here, because an exception leaving an async void
            // method cannot be caught by the caller.
            try
            {
                await _navigationService.NavigateAsync("BenutzerinformationenPage", null, false, false);
            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// The choice is saved first, then published as ShowWidgetShortnameEvent with the same
        /// value; IsShortnameSelected itself is not changed here.
        /// </summary>
        public void OnShowWidgetShortnameSelected(bool isWidgetShortNameSelected)
        {
            _setting.SetWidgetShortNamePreference(isWidgetShortNameSelected);
            _eventAggregator.GetEvent<ShowWidgetShortnameEvent>().Publish(isWidgetShortNameSelected);
        }

        public void OnNavigatedFrom(INavigationParameters parameters)
        {
        }

        public void OnNavigatedTo(INavigationParameters parameters)
        {
        }

        public void OnNavigatingTo(INavigationParameters parameters)
        {
        }


    }
}
