/*
 * Drives a two-step carousel for creating a general group. The constructor builds two page items
 * that share the injected services and hold a reference back to this view model. WeiterCommand
 * moves Position forward, and SaveCommand passes the page item at the current Position to a
 * RemoteDataManager. The created chat does not come back from that call. It arrives as a
 * CHAT_CREATE websocket message, which this view model only receives between OnNavigatedTo and
 * OnNavigatedFrom. That handler clears the busy flags, stores the parsed chat in
 * ChatManager.Instance and navigates back with refresh parameters.
 */
using System;
using System.Collections.Generic;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;
using Mitaro3Toolkit;
using Prism.Services;
using Xamarin.Forms;
using Prism.Mvvm;
using System.Linq;

namespace One.ViewModels
{
    public class GroupAllgemeinCarouselPageViewModel : BindableBase, INavigationAware, IPageNavigationAware
    {
        private readonly IEventAggregator _eventAggregator;
        /// <summary>
        /// Carousel pages in display order; Position indexes into this list, so the order of the
        /// Add calls in the constructor decides which page each index shows.
        /// </summary>
        private List<GroupCarouselViewPageItem> _pages;
        /// <summary>
        /// Zero-based index of the visible carousel page; it starts at 0, the participants page.
        /// </summary>
        private int _position;
        private bool _isSaveButtonVisible;
        private DelegateCommand _saveCommand;
        private readonly IPageDialogService _dialogService;
        private readonly IMitaroLogger _mitaroLogger;
        private readonly IWebsocketManager _websocketManager;
        private readonly RemoteDataManager _remoteDataManager;
        private DelegateCommand _weiterCommand;
        private readonly INavigationService _navigationService;

        public List<GroupCarouselViewPageItem> Pages
        {
            get => _pages;
            set
            {
                // List<T> does not override Equals, so this compares references: assigning the
                // same list again raises no change, and items added with Add are never announced
                // through this property.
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

        public GroupAllgemeinCarouselPageViewModel(Prism.Logging.ILoggerFacade mitaroLogger, INavigationService navigationService, IWebsocketManager websocketManager, IEventAggregator eventAggregator, IPageDialogService dialogService, IChatRestful chatRestful)
        {
            _eventAggregator = eventAggregator;
            _dialogService = dialogService;
            // The injected logger must be an MitaroLogger; any other ILoggerFacade makes this cast
            // throw and the view model cannot be built.
            _mitaroLogger = ((MitaroLogger)mitaroLogger).getLogger();
            _websocketManager = websocketManager;
            // Built with the unwrapped logger and the same event aggregator that OnNavigatedTo
            // subscribes on, so the save request and its websocket answer go through shared
            // services.
            _remoteDataManager = new RemoteDataManager(_websocketManager, _eventAggregator, _mitaroLogger);
            _navigationService = navigationService;
            WeiterCommand = new DelegateCommand(OnWeiter);

            // The list is assigned before the items are added, so the single change notification
            // from this setter fires while the list is still empty.
            Pages = new List<GroupCarouselViewPageItem>();

            // First page: participant selection. Its button title "Weiter" matches WeiterCommand,
            // and IsUebergabebuch false marks the general rather than the Uebergabebuch flow.
            GroupCarouselViewPageItem pageItem = new GroupCarouselViewPageItem();
            pageItem.pageName = "CAROUSELVIEW_GROUP_ADD_PARTICIPANTS_PAGE";
            pageItem.mitaroLogger = mitaroLogger;
            pageItem.navigationService = navigationService;
            pageItem.websocketManager = websocketManager;
            pageItem.eventAggregator = eventAggregator;
            pageItem.dialogService = dialogService;
            pageItem.chatRestful = chatRestful;
            pageItem.IsUebergabebuch = false;
            pageItem.InfoTitle = "Gruppenbeschreibung";
            pageItem.SelectedSegmentedButtonTitle = "Weiter";
            // Gives the page item a reference back to this view model, so the page can reach
            // Position and the commands defined here.
            pageItem.ParentBindingContext = this;
            Pages.Add(pageItem);

            // Second page: group information, titled "Speichern". After one Weiter, Position 1
            // selects this item, which is the one SaveGroup normally hands on.
            pageItem = new GroupCarouselViewPageItem();
            pageItem.pageName = "CAROUSELVIEW_GROUP_INFORMATION_PAGE";
            pageItem.mitaroLogger = mitaroLogger;
            pageItem.navigationService = navigationService;
            pageItem.websocketManager = websocketManager;
            pageItem.eventAggregator = eventAggregator;
            pageItem.dialogService = dialogService;
            pageItem.chatRestful = chatRestful;
            pageItem.InfoTitle = "Gruppenbeschreibung";
            pageItem.SelectedSegmentedButtonTitle = "Speichern";
            pageItem.ParentBindingContext = this;
            pageItem.IsUebergabebuch = false;
            Pages.Add(pageItem);

            SaveCommand = new DelegateCommand(SaveGroup);
        }

        /// <summary>
        /// Increments with no upper bound; with the two pages built here, 0 → 1 is the only step
        /// that lands on an existing page.
        /// </summary>
        private void OnWeiter()
        {
            Position += 1;
        }

        /// <summary>
        /// async void, so callers cannot await it. A null or empty string from createChat counts as
        /// success and shows nothing here. A non-empty string is shown as the alert text, and an
        /// exception is logged and replaced by the generic fehler text.
        /// </summary>
        public async void SaveGroup()
        {
            // Position chooses whose entered data is saved; this lookup sits before the try block,
            // so its own exceptions are not handled by the catch below.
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
            // Pairs with the Subscribe in OnNavigatedTo, so CHAT_CREATE answers are ignored once
            // this page has been left.
            _eventAggregator.GetEvent<WebsocketProcessMessage>().Unsubscribe(OnWebsocketProcessMessage);
        }

        public void OnNavigatedTo(INavigationParameters parameters)
        {
            // Publishes false for this general flow; the Uebergabebuch carousel publishes true on
            // the same event.
            _eventAggregator.GetEvent<AddGroupEvent>().Publish(false);
            _eventAggregator.GetEvent<WebsocketProcessMessage>().Subscribe(OnWebsocketProcessMessage);
        }

        private void OnWebsocketProcessMessage(AntwortDto antwortDto)
        {
            NavigationParameters navParams;
            // Every other socket event is ignored here.
            if (antwortDto.socketevent == SocketEventsEnm.CHAT_CREATE.Name)
            {
                // Runs on the thread that delivered the message, before the main-thread block
                // below is queued.
                SetBusy(false);
                navParams = new NavigationParameters();
                navParams.Add("NAVPARAMKEY_REFRESH", true);
                navParams.Add("NAVPARAMKEY_GOBACK", true);
                navParams.Add("NAVPARAMKEY_IS_CHAT_CREATED", true);
                // Parsing, storing the chat and navigating all run on the main thread. The chat is
                // added to navParams inside this block, so it is present before GoBackAsync is
                // called.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    ChatDto chatDto = await JsonParser.ParseChatDtoAsync(antwortDto.data.ToString());
                    // Hinzufügen des neu erstellten Chats im Hintergrund!
                    navParams.Add("NAVPARAMKEY_CREATED_CHAT", chatDto);
                    // The same chat becomes both the created and the selected chat on the shared
                    // ChatManager singleton, so the page returned to can find it there.
                    ChatManager.Instance.CreatedChatDto = chatDto;
                    ChatManager.Instance.SelectedChatDto = chatDto;
                    try
                    {
                        await _navigationService.GoBackAsync(navParams, false, false);
                    }
                    catch (Exception ex)
                    {
                        // A failed back navigation is only logged; the chat is already stored in
                        // ChatManager at this point.
                        _mitaroLogger.Error(ex.Message, ex);
                    }
                });
            }
        }

        private void SetBusy(bool isBusy)
        {
            // Sets the same busy flag on every page item, so each carousel page reflects the one
            // pending request.
            foreach (var pageItem in Pages)
            {
                pageItem.IsBusy = isBusy;
            }
        }

        public void OnNavigatingTo(INavigationParameters parameters)
        {

        }
    }
}
