/*
 * Lets the user invite people by email. On navigation it loads the device contacts into
 * UserContactList and shows them through FilteredUserContactList. OnTextChanged narrows the shown
 * list by display name. InviteCommand gathers the addresses typed into EmailAddresses plus those
 * of selected contacts, then posts them as JSON through IChatRestful. Selection is always read
 * from the full UserContactList, never from the filtered one. Every outcome is reported through
 * IPageDialogService alerts, and exceptions are logged rather than rethrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Mitaro3Toolkit;
using Mitaro3Toolkit.UserContacts;
using Newtonsoft.Json;
using One.Dto;
using Prism.Commands;
using Prism.Logging;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services;
using Xamarin.Forms;

namespace One.ViewModels
{
    public class InviteContactsPageViewModel : BindableBase, INavigationAware, IPageNavigationAware
    {
        public const string PARAM_CONTACTS = "PARAM_CONTACTS";
        private Mitaro3Toolkit.IMitaroLogger _mitaroLogger;
        private INavigationService _navigationService;
        private IPageDialogService _dialogService;
        private IChatRestful _chatRestful;

        private string _suchtext;
        /// <summary>
        /// Comma-separated addresses typed by the user; InviteContacts splits this on commas and
        /// trims each entry.
        /// </summary>
        private string _emailAddresses;
        private ObservableCollection<MobileUserContact> _userContactList;
        private ObservableCollection<MobileUserContact> _filteredUserContactList;
        private DelegateCommand _inviteCommand;
        /// <summary>
        /// _isNoResults marks both an empty filter result and an empty address book;
        /// _isAccessContactsDenied marks a contacts load that returned null.
        /// </summary>
        private bool _isNoResults, _isAccessContactsDenied;
        private DelegateCommand _onBackClickedCommand;

        public bool IsNoResults
        {
            get
            {
                return _isNoResults;
            }
            set
            {
                if (_isNoResults == value)
                {
                    return;
                }
                SetProperty(ref _isNoResults, value);
            }
        }
        public string Suchtext
        {
            get { return _suchtext; }
            set
            {
                if (_suchtext == value)
                {
                    return;
                }
                SetProperty(ref _suchtext, value);
            }
        }

        /// <summary>
        /// Computed with no backing field, so it only updates when the UserContactList setter
        /// raises its notification, that is when the whole collection is replaced, not when items
        /// are added or removed.
        /// </summary>
        public bool IsContactsFound
        {
            get
            {
                return this._userContactList != null && this._userContactList.Count > 0;
            }
        }

        public bool IsAccessContactsDenied
        {
            get
            {
                return _isAccessContactsDenied;
            }
            set
            {
                if (_isAccessContactsDenied == value)
                {
                    return;
                }
                SetProperty(ref _isAccessContactsDenied, value);
            }
        }
        public string EmailAddresses
        {
            get { return _emailAddresses; }
            set
            {
                if (_emailAddresses == value)
                {
                    return;
                }
                SetProperty(ref _emailAddresses, value);
            }
        }
        public ObservableCollection<MobileUserContact> UserContactList
        {
            get { return _userContactList; }
            set
            {
                if (UserContactList == value)
                {
                    return;
                }
                SetProperty(ref _userContactList, value);
                // IsContactsFound is derived from this list; without this line, bindings to it
                // would keep showing the old value.
                RaisePropertyChanged("IsContactsFound");
            }
        }
        public ObservableCollection<MobileUserContact> FilteredUserContactList
        {
            get { return _filteredUserContactList; }
            set
            {
                if (FilteredUserContactList == value)
                {
                    return;
                }
                SetProperty(ref _filteredUserContactList, value);
            }
        }

        public DelegateCommand InviteCommand
        {
            get { return _inviteCommand; }
            set
            {
                if (_inviteCommand == value)
                {
                    return;
                }
                SetProperty(ref _inviteCommand, value);
            }
        }

        public DelegateCommand OnBackClickedCommand { get => _onBackClickedCommand; set => SetProperty(ref _onBackClickedCommand, value); }

        public InviteContactsPageViewModel(ILoggerFacade mitaroLogger, INavigationService navigationService, IPageDialogService dialogService, IChatRestful chatRestful)
        {
            // The cast throws InvalidCastException if the injected logger is not an MitaroLogger.
            this._mitaroLogger = ((MitaroLogger)mitaroLogger).getLogger();
            _navigationService = navigationService;
            _dialogService = dialogService;
            _chatRestful = chatRestful;
            // Both commands are built without a CanExecute predicate, so they are always enabled.
            InviteCommand = new DelegateCommand(InviteContacts);
            this.OnBackClickedCommand = new DelegateCommand(this.OnBackClicked);
        }

        /// <summary>
        /// Because this is async void, the command cannot await it, and every failure must be
        /// handled inside. A single bad typed entry rejects the whole batch.
        /// </summary>
        public async void InviteContacts()
        {
            // Checked first, so no dialog about invalid addresses or an empty selection appears
            // while offline.
            if (!CommonUtils.isInternetAvailable())
            {
                await _dialogService.DisplayAlertAsync(AppResources.achtung, AppResources.keine_internetverbindung, "OK");
                return;
            }

            List<string> emails = new List<string>();
            try
            {

                if (!string.IsNullOrWhiteSpace(EmailAddresses))
                {
                    string[] emailaddresses = EmailAddresses.Split(',');
                    foreach (string s in emailaddresses)
                    {
                        // Any non-blank entry lacking '@' or '.' aborts before sending, even if
                        // other entries and selected contacts are valid. The test only checks that
                        // both characters appear somewhere, so "x.y@z" passes.
                        if (!string.IsNullOrWhiteSpace(s) && (!s.Contains("@") || !s.Contains(".")))
                        {
                            await _dialogService.DisplayAlertAsync(AppResources.fehler, AppResources.email_invalid, "OK");
                            return;
                        }
                        if (!string.IsNullOrWhiteSpace(s))
                        {
                            emails.Add(s.Trim());
                        }
                    }
                }

                if (UserContactList != null)
                {
                    foreach (MobileUserContact userContact in UserContactList)
                    {
                        // Selected contacts with a missing or malformed address are silently
                        // dropped instead of aborting. Addresses both typed and selected are not
                        // de-duplicated.
                        if (userContact.IsSelected && !string.IsNullOrWhiteSpace(userContact.Contact_EmailId) && userContact.Contact_EmailId.Contains("@") && userContact.Contact_EmailId.Contains("."))
                        {
                            emails.Add(userContact.Contact_EmailId.Trim());
                        }
                    }
                }

                // The count decides both whether a request is sent and the singular or plural
                // wording; for example, 1 address picks einladung_gesendet_title, while 2 pick
                // einladungen_gesendet_title.
                if (emails.Count > 0)
                {
                    try
                    {
                        MailsDto mailsDto = new MailsDto()
                        {
                            mails = emails
                        };
                        string jsonstr = JsonConvert.SerializeObject(mailsDto);
                        var result = await _chatRestful.InviteMailsToIntranet(jsonstr);
                        if (result != null)
                        {
                            if (result.Error)
                            {
                                // A new Exception is passed only to satisfy the logger signature;
                                // it carries no stack from the server-side failure.
                                this._mitaroLogger.Error(result.Message, new Exception());
                                string title = emails.Count == 1 ? AppResources.einladung_fehler : AppResources.einladungen_fehler;
                                // The server message follows a colon, so the text reads
                                // "<einladung_fehler>: <message>".
                                title += string.Format(": {0}", result.Message);
                                await _dialogService.DisplayAlertAsync(AppResources.fehler, title, "OK");
                                return;
                            }
                            else
                            {
                                string alerttitle = emails.Count == 1 ? AppResources.einladung_gesendet_title : AppResources.einladungen_gesendet_title;
                                string alertMessage = emails.Count == 1 ? AppResources.einladung_gesendet_message : AppResources.einladungen_gesendet_message;
                                await _dialogService.DisplayAlertAsync(alerttitle, alertMessage, "OK");
                                return;
                            }
                        }
                        else
                        {
                            // A null result counts as failure and uses the generic unknown-error
                            // text; unlike the error branch, nothing is logged here.
                            string title = emails.Count == 1 ? AppResources.einladung_fehler : AppResources.einladungen_fehler;
                            title += string.Format(": {0}", AppResources.unknown_error);
                            await _dialogService.DisplayAlertAsync(AppResources.fehler, title, "OK");
                        }
                    }
                    catch (Exception ex)
                    {
                        // This inner catch covers serialization and the REST call, so the user
                        // still gets an error dialog. The outer catch below only logs, for example
                        // when a dialog call itself throws.
                        this._mitaroLogger.Error(ex.Message, ex);
                        string subtitle = emails.Count == 1 ? AppResources.einladung_fehler : AppResources.einladungen_fehler;
                        await _dialogService.DisplayAlertAsync(AppResources.fehler, subtitle, "OK");
                        return;
                    }
                    
                }
                else
                {
                    // Reached when no typed entry and no valid selected contact remain.
                    await _dialogService.DisplayAlertAsync(AppResources.achtung, AppResources.keine_kontakte_ausgewaehlt, "OK");
                }
            }
            catch (Exception e)
            {
                // Swallowing here keeps exceptions from escaping the async void method to its
                // caller.
                this._mitaroLogger.Error(e.Message, e);
            }


        }
        /// <summary>
        /// Filters by case-insensitive substring on the display name; for example, "an" matches
        /// "Anna" and "Jan". Contacts without a display name never match a non-empty query. Does
        /// nothing while UserContactList is null, that is, before loading or after access was
        /// denied.
        /// </summary>
        public void OnTextChanged(string newTextValue)
        {
            if (UserContactList != null)
            {
                if (string.IsNullOrEmpty(newTextValue))
                {
                    // An empty query reuses the same instance rather than a copy, so both
                    // properties then reference one collection.
                    FilteredUserContactList = UserContactList;
                }
                else
                {
                    FilteredUserContactList = new ObservableCollection<MobileUserContact>(UserContactList.Where(u => u.Contact_DisplayName != null && u.Contact_DisplayName.ToLower().Contains(newTextValue.ToLower())));
                }
                // Recomputed on every call, so IsNoResults returns to false once the query matches
                // again.
                if (FilteredUserContactList.Count == 0)
                {
                    IsNoResults = true;
                }
                else
                {
                    IsNoResults = false;
                }
            }
        }
        public void OnAppearing()
        {
        }

        public void OnDisappearing()
        {
        }
        public void OnNavigatedFrom(INavigationParameters parameters)
        {
        }

        /// <summary>
        /// async void lifecycle hook, so the contact load finishes after navigation has returned;
        /// bindings see the lists only once it completes.
        /// </summary>
        public async void OnNavigatedTo(INavigationParameters parameters)
        {
            App._skipLogin = true;
            UserContactList = await CommonUtils.GetAllContactsAsync();
            // Starts as the same instance as the full list, matching OnTextChanged's empty-query
            // case.
            FilteredUserContactList = UserContactList;
            if (UserContactList == null) // Berechtigung verweigert
            {
                // Nothing in this class sets this back to false, so a later successful load does
                // not clear it.
                IsAccessContactsDenied = true;
            }
            else if (UserContactList.Count == 0)
            {
                IsNoResults = true;
            }
        }

        public void OnNavigatingTo(INavigationParameters parameters)
        {
        }
        private void OnBackClicked()
        {
            // Navigation is dispatched to the UI thread and awaited inside the lambda, so failures
            // are logged rather than lost. OnBackClicked itself returns before navigation
            // finishes.
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    await _navigationService.GoBackAsync();
                }
                catch (Exception ex)
                {
                    this._mitaroLogger.Error(ex.Message, ex);
                }
            });


        }

    }
}
