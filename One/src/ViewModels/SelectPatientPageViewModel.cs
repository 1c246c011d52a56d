/*
 * Drives a patient picker shown as one page of a group carousel. OnPageItemChanged takes the
 * shared GroupCarouselViewPageItem, pulls logger, navigation, websocket, events and dialogs from
 * it, and starts loading. Loading has two stages: RefreshRemoteData asks the server for clients,
 * and when the websocket answer for GET_CLIENTS arrives, RefreshLocalData reads the stored clients
 * into the page item's list and into the unfiltered copy used by search. The selection is kept on
 * the page item, so it survives reloads and filtering. Members that touch the page item or
 * services assume OnPageItemChanged has already run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Mitaro3Toolkit;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services;
using Xamarin.Forms;

namespace One.ViewModels
{
    public class SelectPatientPageViewModel : BindableBase, INavigationAware, IPageNavigationAware
    {
        IMitaroLogger _mitaroLogger;
        INavigationService _navigationService;
        IWebsocketManager _websocketManager;
        IEventAggregator _eventAggregator;
        ILocalDataManager _localDataManager;
        RemoteDataManager _remoteDataManager;
        IChatRestful _chatRestful;
        IPageDialogService _dialogService;

        private string _suchtext;

        private ObservableCollection<KlientDto> _allPatienten;

        bool _isNoResults;
        public bool IsNoResults
        {
            get { return _isNoResults; }
            set
            {
                if (_isNoResults == value) return;
                SetProperty(ref _isNoResults, value);
            }
        }

        /// <summary>
        /// Filters the unfiltered copy with a case-insensitive substring match on formattedName, so
        /// typing "mü" keeps "Müller, Anna", and empty text restores every patient. IsNoResults
        /// then follows whether the new list is empty.
        /// </summary>
        public void OnTextChanged(string newTextValue)
        {
            if (string.IsNullOrEmpty(newTextValue))
            {
                PageItem.Patienten = new ObservableCollection<KlientDto>(_allPatienten);
            }
            else
            {
                PageItem.Patienten = new ObservableCollection<KlientDto>(_allPatienten.Where(p => p.formattedName.ToLower().Contains(newTextValue.ToLower())));
            }

            if (PageItem.Patienten.Count == 0)
            {
                IsNoResults = true;
            }
            else
            {
                IsNoResults = false;
            }
        }

        /// <summary>
        /// Selection is matched by id rather than by reference, and a null selection is ignored.
        /// Only items in the currently shown, possibly filtered list are updated; hidden items keep
        /// their flag.
        /// </summary>
        public void OnListItemSelected(KlientDto selectedPatient)
        {
            if (selectedPatient != null)
            {
                PageItem.SelectedPatient = selectedPatient;

                foreach (var item in PageItem.Patienten)
                {
                    if (item.id == selectedPatient.id)
                    {
                        item.IsSelected = true;
                    }
                    else
                    {
                        item.IsSelected = false;
                    }
                }
            }
        }

        public ObservableCollection<KlientDto> AllPatienten
        {
            get { return _allPatienten; }
            set
            {
                if (Equals(AllPatienten, value)) return;
                SetProperty(ref _allPatienten, value);
            }
        }

        public string Suchtext
        {
            get { return _suchtext; }
            set
            {
                if (string.Equals(_suchtext, value, StringComparison.Ordinal)) return;
                SetProperty(ref _suchtext, value);
            }
        }

        DelegateCommand _refreshCommand;
        public DelegateCommand RefreshCommand
        {
            get { return _refreshCommand; }
            set
            {
                if (Equals(_refreshCommand, value)) return;
                SetProperty(ref _refreshCommand, value);
            }
        }

        /// <summary>
        /// Set by RefreshCommand and read once the reloaded list is shown, so that the refresh is
        /// announced.
        /// </summary>
        bool _isRefreshing;

        GroupCarouselViewPageItem _pageItem;

        public GroupCarouselViewPageItem PageItem
        {
            get { return _pageItem; }
            set
            {
                if (Equals(_pageItem, value)) return;
                SetProperty(ref _pageItem, value);
            }
        }

        public SelectPatientPageViewModel()
        {
        }

        public void OnPageItemChanged(GroupCarouselViewPageItem pageItem)
        {
            if (pageItem == null)
            {
                return;
            }

            PageItem = pageItem;
            PageItem.SelectedSegmentedButtonTitle = "Weiter";

            // The page item's logger must be a MitaroLogger, otherwise the cast throws.
            _mitaroLogger = ((MitaroLogger)PageItem.mitaroLogger).getLogger();
            _navigationService = PageItem.navigationService;
            _websocketManager = PageItem.websocketManager;
            _eventAggregator = PageItem.eventAggregator;
            _dialogService = PageItem.dialogService;

            _localDataManager = new SqliteLocalDataManager(_mitaroLogger);
            _remoteDataManager = new RemoteDataManager(_websocketManager, _eventAggregator, _mitaroLogger);
            _chatRestful = PageItem.chatRestful;

            RefreshCommand = new DelegateCommand(Refresh);
            // Unsubscribing first means a repeated call with a new page item does not register the
            // handler twice, which would reload the list twice per answer.
            _eventAggregator.GetEvent<WebsocketProcessMessage>().Unsubscribe(OnWebsocketProcessMessage);
            _eventAggregator.GetEvent<WebsocketProcessMessage>().Subscribe(OnWebsocketProcessMessage);
            // Stored data is shown immediately, then a remote request is made whose answer
            // triggers a second local reload.
            RefreshLocalData();
            RefreshRemoteData();
        }

        private void PatientSelected()
        {
        }

        public void OnNavigatedFrom(INavigationParameters parameters)
        {
        }

        public void OnNavigatedTo(INavigationParameters parameters)
        {
            try
            {
                RefreshRemoteData();
            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
            }
        }

        private void OnWebsocketProcessMessage(AntwortDto antwortDto)
        {
            OnWebsocketProcessMessageImpl(antwortDto);
        }

        public void OnWebsocketProcessMessageImpl(AntwortDto antwortDto)
        {
            // Only the GET_CLIENTS answer is handled here. The busy flag is cleared before the
            // reload, which sets it again while reading.
            if (antwortDto.socketevent == SocketEventsEnm.GET_CLIENTS.Name)
            {
                PageItem.IsBusy = false;
                RefreshLocalData();
            }
        }
        
        private async void RefreshLocalData()
        {
            // Busy stays on while the stored clients are read; a null or empty result leaves the
            // list on screen and the search copy unchanged.
            PageItem.IsBusy = true;
            List<KlientDto> patienten = await _localDataManager.getKlienten();
            if (patienten != null && patienten.Count > 0)
            {
                // Clients without an image get the placeholder file name; the final ToList forces
                // the lazy Select to run, because only its effect on each item is wanted.
                patienten.Where(u => u.image == null).ToList().Select(c => { c.image = "placeholder_image_large.png"; return c; }).ToList();

                PageItem.Patienten = new ObservableCollection<KlientDto>(patienten);

                // The search copy is taken from the full loaded list, so OnTextChanged always
                // filters against all patients and not against a filtered subset.
                AllPatienten = new ObservableCollection<KlientDto>(PageItem.Patienten);

                // The earlier selection is marked again by id on the loaded items.
                if (PageItem.SelectedPatient != null)
                {
                    var selectedPatient = PageItem.Patienten.FirstOrDefault(p => p.id == PageItem.SelectedPatient.id);
                    if (selectedPatient != null)
                    {
                        selectedPatient.IsSelected = true;
                    }
                }
            }
            PageItem.IsBusy = false;

            // Only a refresh started by the command shows the completion alert; the flag is reset
            // right after the dialog is queued, so later reloads driven by the websocket stay
            // silent.
            if (_isRefreshing)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    try
                    {
                        await _dialogService.DisplayAlertAsync(AppResources.clients_refresh_title, AppResources.clients_refresh_message, "OK");
                    }
                    catch (Exception ex)
                    {
                        _mitaroLogger.Error(ex.Message, ex);
                    }

                });
                _isRefreshing = false;
            }
        }
        
        private async void RefreshRemoteData()
        {
            // Without internet a warning is shown and busy is left alone; otherwise busy stays on
            // until the GET_CLIENTS answer clears it.
            if (!CommonUtils.isInternetAvailable())
            {
                await _dialogService.DisplayAlertAsync(AppResources.achtung, AppResources.keine_internetverbindung, "OK");
                return;
            }
            PageItem.IsBusy = true;
            _remoteDataManager.RequestClients();
        }

        private void Refresh()
        {
            _isRefreshing = true;
            RefreshRemoteData();
        }
        public void OnAppearing()
        {
            _eventAggregator.GetEvent<WebsocketProcessMessage>().Subscribe(OnWebsocketProcessMessage);
        }

        public void OnDisappearing()
        {
            _eventAggregator.GetEvent<WebsocketProcessMessage>().Unsubscribe(OnWebsocketProcessMessage);
        }
        public void OnNavigatingTo(INavigationParameters parameters)
        {
        }

        /// <summary>
        /// Goes back on the main thread, non-modal and without animation, and logs any failure.
        /// </summary>
        public void OnBackClicked()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    await _navigationService.GoBackAsync(null, false, false);
                }
                catch (Exception ex)
                {
                    _mitaroLogger.Error(ex.Message, ex);
                }
            });
        }
    }
}
