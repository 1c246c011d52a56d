/*
 * Drives a three-step carousel for an Uebergabebuch group: patient selection, then participants,
 * then group information. All three page items share the injected services, have IsUebergabebuch
 * set and point back to this view model. Construction also starts a check of the careplan and
 * database servers that is not awaited. WeiterCommand moves Position forward, and SaveCommand
 * sends the current page item to a RemoteDataManager. A CHAT_CREATE websocket message, received
 * only while the page is shown, clears busy flags, stores the chat and navigates back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CarouselView.FormsPlugin.Abstractions;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Prism.Services;
using Xamarin.Forms;
using Mitaro3Toolkit;
using Prism.Mvvm;

namespace One.ViewModels
{
    public class GroupUebergabebuchCarouselPageViewModel : BindableBase, INavigationAware, IPageNavigationAware
    {
        private readonly IEventAggregator _eventAggregator;
        private DelegateCommand _saveCommand;
        private DelegateCommand _weiterCommand;
        private readonly IPageDialogService _dialogService;
        private readonly IMitaroLogger _mitaroLogger;
        private readonly IWebsocketManager _websocketManager;
        /// <summary>
        /// Pages in carousel order; index 0 is patient selection, 1 participants and 2 information.
        /// </summary>
        private List<GroupCarouselViewPageItem> _pages;
        private int _position;
        private bool _isSaveButtonVisible;
        private RemoteDataManager _remoteDataManager;
        private INavigationService _navigationService;

        public List<GroupCarouselViewPageItem> Pages
        {
            get => _pages;
            set
            {
                // Reference comparison, as with the general carousel: only assigning a different
                // list instance raises a change.
                if (Equals(Pages, value))
                {
                    return;
                }

                SetProperty(ref _pages, value);
            }
        }

        public int Position
        {
            get => _position;
            set
            {
                if (_position == value)
                {
                    return;
                }

                SetProperty(ref _position, value);
            }
        }

        public bool IsSaveButtonVisible
        {
            get => _isSaveButtonVisible;
            set
            {
                if (_isSaveButtonVisible == value)
                {
                    return;
                }

                SetProperty(ref _isSaveButtonVisible, value);
            }
        }

        public DelegateCommand SaveCommand
        {
            get => _saveCommand;
            set
            {
                if (Equals(_saveCommand, value))
                {
                    return;
                }

                SetProperty(ref _saveCommand, value);
            }
        }

        public DelegateCommand WeiterCommand
        {
            get => _weiterCommand;
            set
            {
                if (Equals(_weiterCommand, value))
                {
                    return;
                }

                SetProperty(ref _weiterCommand, value);
            }
        }

        public GroupUebergabebuchCarouselPageViewModel(Prism.Logging.ILoggerFacade mitaroLogger, INavigationService navigationService, IWebsocketManager websocketManager, IEventAggregator eventAggregator, IPageDialogService dialogService, IChatRestful chatRestful)
        {

            _eventAggregator = eventAggregator;
            _dialogService = dialogService;
            _websocketManager = websocketManager;
            // The injected logger must be an MitaroLogger; any other ILoggerFacade makes this cast
            // throw.
            _mitaroLogger = ((MitaroLogger)mitaroLogger).getLogger();
            _remoteDataManager = new RemoteDataManager(_websocketManager, _eventAggregator, _mitaroLogger);
            _navigationService = navigationService; 
            WeiterCommand = new DelegateCommand(OnWeiter);

            // Assigned while empty, so the three items added below are not announced individually.
            Pages = new List<GroupCarouselViewPageItem>();

            GroupCarouselViewPageItem pageItem = new GroupCarouselViewPageItem();
            // First page: patient selection, which only this Uebergabebuch flow has.
            pageItem.pageName = "CAROUSELVIEW_GROUP_SELECT_PATIENT_PAGE";
            pageItem.mitaroLogger = mitaroLogger;
            pageItem.navigationService = navigationService;
            pageItem.websocketManager = websocketManager;
            pageItem.eventAggregator = eventAggregator;
            pageItem.dialogService = dialogService;
            pageItem.chatRestful = chatRestful;
            pageItem.InfoTitle = "Informationen";
            pageItem.SelectedSegmentedButtonTitle = "Weiter";
            pageItem.IsUebergabebuch = true;
            pageItem.ParentBindingContext = this;
            Pages.Add(pageItem);

            pageItem = new GroupCarouselViewPageItem();
            // Second page: the same participants page as in the general flow, but flagged as
            // Uebergabebuch.
            pageItem.pageName = "CAROUSELVIEW_GROUP_ADD_PARTICIPANTS_PAGE";
            pageItem.mitaroLogger = mitaroLogger;
            pageItem.navigationService = navigationService;
            pageItem.websocketManager = websocketManager;
            pageItem.eventAggregator = eventAggregator;
            pageItem.dialogService = dialogService;
            pageItem.chatRestful = chatRestful;
            pageItem.IsUebergabebuch = true;
            pageItem.InfoTitle = "Informationen";
            pageItem.SelectedSegmentedButtonTitle = "Weiter";
            pageItem.ParentBindingContext = this;
            Pages.Add(pageItem);

            pageItem = new GroupCarouselViewPageItem();
            // Third and last page: information, titled "Speichern"; two Weiter steps reach it at
            // Position 2.
            pageItem.pageName = "CAROUSELVIEW_GROUP_INFORMATION_PAGE";
            pageItem.mitaroLogger = mitaroLogger;
            pageItem.navigationService = navigationService;
            pageItem.websocketManager = websocketManager;
            pageItem.eventAggregator = eventAggregator;
            pageItem.dialogService = dialogService;
            pageItem.chatRestful = chatRestful;
            pageItem.InfoTitle = "Informationen";
            pageItem.SelectedSegmentedButtonTitle = "Speichern";
            // The event-time checkbox starts unchecked only on this page.
            pageItem.IsEreigniszeitpunktChecked = false;
            pageItem.ParentBindingContext = this;
            pageItem.IsUebergabebuch = true;
            Pages.Add(pageItem);

            SaveCommand = new DelegateCommand(SaveGroup);

            // Receives the last item built, the information page, only for its chatRestful. The
            // call is not awaited, so construction finishes before either server answers.
            CheckCareplanServerAvailability(pageItem);
        }

        /// <summary>
        /// Both servers are queried one after the other before any alert is shown. If both are
        /// down, the careplan alert appears first, then the database alert.
        /// </summary>
        private async void CheckCareplanServerAvailability(GroupCarouselViewPageItem pageItem)
        {
            bool isServerAvailable = await pageItem.chatRestful.IsCareplanServerAvailable();
            bool isDatenbankServerAvailable = await pageItem.chatRestful.IsDatenbankServerAvailable();
            if (!isServerAvailable)
            {
                await _dialogService.DisplayAlertAsync(AppResources.achtung_caps, AppResources.careplanserver_nicht_erreichbar, "OK");
            }

            if (!isDatenbankServerAvailable)
            {
                await _dialogService.DisplayAlertAsync(AppResources.achtung_caps, AppResources.datenbankserver_nicht_erreichbar, "OK");
            }
        }

        /// <summary>
        /// Increments with no upper bound: 0 → 1 → 2 covers the three pages built here.
        /// </summary>
        private void OnWeiter()
        {
            Position += 1;
        }

        /// <summary>
        /// Normally called at Position 2, the information page. A null or empty string from
        /// createChat counts as success with no alert. A non-empty string is shown as is, and an
        /// exception is logged and answered with the generic fehler text.
        /// </summary>
        public async void SaveGroup()
        {
            GroupCarouselViewPageItem pageItem = Pages.ElementAt(Position);
            try
            {
                string remoteDataManagerError = _remoteDataManager.createChat(pageItem);
                if (!string.IsNullOrEmpty(remoteDataManagerError))
                {
                    await _dialogService.DisplayAlertAsync(AppResources.achtung, remoteDataManagerError, "OK");
                }
            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
                await _dialogService.DisplayAlertAsync(AppResources.achtung, AppResources.fehler, "OK");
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
            // Pairs with the Subscribe in OnNavigatedTo, so a CHAT_CREATE arriving after leaving
            // the page is not handled here.
            _eventAggregator.GetEvent<WebsocketProcessMessage>().Unsubscribe(OnWebsocketProcessMessage);
        }

        public void OnNavigatedTo(INavigationParameters parameters)
        {
            // Publishes true, where the general carousel publishes false on the same event.
            _eventAggregator.GetEvent<AddGroupEvent>().Publish(true);
            _eventAggregator.GetEvent<WebsocketProcessMessage>().Subscribe(OnWebsocketProcessMessage);
        }

        public void OnNavigatingTo(INavigationParameters parameters)
        {

        }

        private void OnWebsocketProcessMessage(AntwortDto antwortDto)
        {

            // Only CHAT_CREATE answers are handled; every other socket event is ignored.
            if (antwortDto.socketevent == SocketEventsEnm.CHAT_CREATE.Name)
            {
                // Clears busy on all three page items on the delivering thread, before the
                // main-thread work is queued.
                SetBusy(false);
                var navParams = new NavigationParameters();
                navParams.Add("NAVPARAMKEY_REFRESH", true);
                navParams.Add("NAVPARAMKEY_GOBACK", true);
                navParams.Add("NAVPARAMKEY_IS_CHAT_CREATED", true);
                // Parses the chat and adds it to navParams on the main thread, then stores it as
                // both created and selected chat in ChatManager. It goes back only afterwards, so
                // the previous page can read it from either place.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    ChatDto chatDto = await JsonParser.ParseChatDtoAsync(antwortDto.data.ToString());
                    // Hinzufügen des neu erstellten Chats im Hintergrund!
                    navParams.Add("NAVPARAMKEY_CREATED_CHAT", chatDto);
                    ChatManager.Instance.CreatedChatDto = chatDto;
                    ChatManager.Instance.SelectedChatDto = chatDto;
                    try
                    {
                        await _navigationService.GoBackAsync(navParams, false, false);
                    }
                    catch (Exception ex)
                    {
                        // A failed navigation is only logged; no alert is shown and the chat stays
                        // stored.
                        _mitaroLogger.Error(ex.Message, ex);
                    }
                });
            }
        }

        private void SetBusy(bool isBusy)
        {
            foreach (var pageItem in Pages)
            {
                pageItem.IsBusy = isBusy;
            }
        }
    }
}
