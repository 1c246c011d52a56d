/*
 * Keeps one websocket to the notification server and turns its JSON messages into app state:
 * organisation changes, users joining or leaving the organisation, user status changes and
 * notifications. The constructor wires the socket's open, message, error and close events. connect
 * must run before messages arrive, because it supplies the logger and event aggregator the
 * handlers use, and it also sets up FFImageLoading with a token-carrying HTTP client. Each message
 * is parsed and dispatched by its Event name, updating the local SQLite store and shared
 * singletons, and informing the UI through MessagingCenter and Prism events. An unclean close
 * reconnects at once, while a clean close reconnects only when connect asked for it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Mitaro3Toolkit;
using FFImageLoading;
using FFImageLoading.Config;
using Prism.Events;
using WebSocketSharp;
using Xamarin.Auth;
using Xamarin.Forms;

namespace One.Shared
{
    public class NotificationWebsocketManager : INotificationWebsocketManager
    {
        /// <summary>
        /// Service name under which accounts live in secure storage; used to find and save the
        /// account whose organisation changed.
        /// </summary>
        private const string ACCOUNT_SERVICE = "de.caldelio.one";
        private const string INTRANET_CHANGED = "Das Intranet wurde gewechselt";

        private ILocalDataManager _localDataManager;
        private ILogoutManager _logoutManager;
        private ICurrentUserManager _currentUserManager;

        private WebSocket websocket;
        private IMitaroLogger _mitaroLogger;

        private const string CATEGORY = "chat";
        private const string CHAT_ERSTELLT = "Chat erstellt.";

        /// <summary>
        /// Read on each access, so the socket built in baseInit uses the server URL that is current
        /// at construction.
        /// </summary>
        private string NWSURL => ServerManager.NWSURL;

        /// <summary>
        /// Scratch copy used only on iOS to rebuild the notification list as a new collection.
        /// </summary>
        List<NotificationDataDto> _tempList;

        /// <summary>
        /// Set by connect when the socket is already open; OnClosed consumes it to connect again
        /// after the clean close.
        /// </summary>
        private bool _reconnectRequired;

        /// <summary>
        /// Kept only for that deferred connect from OnClosed.
        /// </summary>
        private string _token;
        
        IEventAggregator _eventAggregator;

        public NotificationWebsocketManager()
        {
            baseInit();
        }

        /// <summary>
        /// Runs once from the constructor, so one WebSocket instance with its four handlers serves
        /// every later connect, close and reconnect call.
        /// </summary>
        void baseInit()
        {
            _logoutManager = One.LogoutManager.Instance;
            // _mitaroLogger is still null here, because it is only assigned in connect.
            _localDataManager = new SqliteLocalDataManager(_mitaroLogger);
            _currentUserManager = One.CurrentUserManager.Instance;

            this.websocket = new WebSocket(NWSURL);
            this.websocket.OnOpen += OnOpened;
            this.websocket.OnMessage += OnMessageReceived;
            this.websocket.OnError += OnError;
            this.websocket.OnClose += OnClosed;
        }

        private void OnOpened(object sender, EventArgs e)
        {
            _mitaroLogger.Info("NotificationWebsocket Opened");
        }

        /// <summary>
        /// Being async void, this handler cannot be awaited by the socket, so processing of one
        /// message may still be running when the next one arrives.
        /// </summary>
        private async void OnMessageReceived(object sender, MessageEventArgs e)
        {
            var notificationDto = await JsonParser.ParseNotificationDtoAsync(e.Data);

            await processNotificationDto(notificationDto);
        }

        private async Task processNotificationDto(NotificationDto notificationDto)
        {
            // A null parse result is dropped without any action.
            if (notificationDto == null) return;

            var chatRestful = DependencyServiceManager.DependencyService.Get<IChatRestful>();

            // Steps after the try block run even when parsing or account storage fails, so the
            // message, re-login flag, database wipe and INTRANET_CHANGED happen in every case.
            if (notificationDto.Event == SocketEventsEnm.ORGANISATION_CHANGED.Name && notificationDto.data != null)
            {
                try
                {
                    var userDto = await JsonParser.ParseUserDtoAsync(notificationDto.data.ToString());

                    if (userDto != null && userDto.organisation != null)
                    {
                        // Only the name is copied into the in-memory current user; the rest of its
                        // organisation object stays as it was.
                        _currentUserManager.CurrentUser.organisation.name = userDto.organisation.name;

                        var accounts = await SecureStorageAccountStore.FindAccountsForServiceAsync(ACCOUNT_SERVICE);

                        if (accounts.Any())
                        {
                            // Matches the stored account by e-mail with string.Equals, which is
                            // exact and case-sensitive.
                            var account = accounts.Find(u => u.Username.Equals(userDto.mail));

                            // The account is rewritten only when its stored organisation name
                            // differs, so a repeated event for the same organisation causes no
                            // save.
                            if (account != null && !account.Properties["Organisation"].Equals(userDto.organisation.name))
                            {
                                // Queued on the main thread and not awaited, so this save may
                                // finish after the database deletion below.
                                Device.BeginInvokeOnMainThread(async () =>
                                {
                                    //Update NameProperties of Account but keep authentication property
                                    account.Properties["Organisation"] = userDto.organisation.name;
                                    // Account properties are strings, so the flag is stored as the
                                    // text "False".
                                    account.Properties["LastLoggedInUser"] = "False";
                                    await SecureStorageAccountStore.SaveAsync(account, ACCOUNT_SERVICE);
                                });
                            }
                        }
                    }
                }
                catch(Exception ex)
                {
                    
                }
                
                Device.BeginInvokeOnMainThread(() =>
                {
                    DependencyServiceManager.DependencyService.Get<IMessageBar>()?.showMessage(MessageContentEnm.INTRANET_CHANGED.Title, MessageContentEnm.INTRANET_CHANGED.Message, MessageTypeEnm.SUCCESS);
                });

                // Flags the next login on the shared LogoutManager as a re-login.
                _logoutManager.IsReLogin = true;

                // Awaited before INTRANET_CHANGED is sent, so listeners of that message run only
                // after the wipe has finished.
                await _localDataManager.deleteDatabase();

                MessagingCenter.Send(Application.Current, "INTRANET_CHANGED");
            }
            else if (notificationDto.Event == SocketEventsEnm.ADD_ORGANISATION_USER.Name && notificationDto.data != null)
            {
                var userDto = await JsonParser.ParseUserDtoAsync(notificationDto.data.ToString());

                // A user without openId is skipped, since openId is the key the remove branch
                // deletes by.
                if (userDto != null && userDto.openId != null)
                {
                    await _localDataManager.saveUserDto(userDto);

                    MessagingCenter.Send(Application.Current, "USER_TO_ORGANISATION_ADDED");
                }
            }
            else if (notificationDto.Event == SocketEventsEnm.REMOVE_ORGANISATION_USER.Name && notificationDto.data != null)
            {
                var userDto = await JsonParser.ParseUserDtoAsync(notificationDto.data.ToString());

                if (userDto != null && userDto.openId != null)
                {
                    await _localDataManager.DeleteUserDto(userDto.openId);

                    MessagingCenter.Send(Application.Current, "USER_REMOVED_FROM_ORGANISATION");
                }
            }
            else if (notificationDto.Event == SocketEventsEnm.USERSTATUS_CHANGED.Name && notificationDto.data != null)
            {
                // Like the other branches, this one checks data for null before calling
                // ToString.
                this.processUserStatusChanged(notificationDto.data.ToString());
            }

            // Notification wurden empfangen wenn in NotificationDto notificationParamter nicht null
            else if (notificationDto.Event == SocketEventsEnm.NOTIFICATION.Name && notificationDto.data != null)
            {
                var notificationDataDto = await JsonParser.ParseNotificationDataDtoAsync(notificationDto.data.ToString());

                if (notificationDataDto != null)
                {
                    if (notificationDataDto.Actions != null)
                    {
                        // Actions arrives as raw JSON and is parsed separately into ActionsList.
                        notificationDataDto.ActionsList = await JsonParser.ParseActionsDtoAsync(notificationDataDto.Actions.ToString());
                    }

                    if (notificationDataDto.ActionsList != null)
                    {
                        foreach (var action in notificationDataDto.ActionsList)
                        {
                            if (!string.IsNullOrEmpty(action.Image))
                            {
                                // Each action image is downloaded and awaited one after another
                                // before the notification reaches the list.
                                await chatRestful.downloadImage(action.Image, false, 200);
                            }
                        }
                    }

                    // Queued on the main thread and not awaited, so IntegrateNotificationDataDto
                    // below can run before the item is in the list.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // The shared list is created on the first notification if nothing has set
                        // it yet.
                        if (One.NotificationListManager.Instance.NotificationList == null)
                        {
                            One.NotificationListManager.Instance.NotificationList = new ObservableCollection<NotificationDataDto>();
                        }

                        // On iOS the list is replaced by a new collection holding the old items
                        // plus the new one; anything still holding the old collection keeps the
                        // old contents.
                        if (Device.RuntimePlatform == "iOS")
                        {
                            _tempList = new List<NotificationDataDto>(One.NotificationListManager.Instance.NotificationList);
                            _tempList.Add(notificationDataDto);
                            One.NotificationListManager.Instance.NotificationList = new ObservableCollection<NotificationDataDto>(_tempList);
                        }
                        else
                        {
                            One.NotificationListManager.Instance.NotificationList.Add(notificationDataDto);
                        }

                        // Only News and Task notifications update the badge, though the count
                        // itself covers every non-chat entry.
                        if (notificationDataDto.Category == NotificationCategoryEnm.News.Name ||
                            notificationDataDto.Category == NotificationCategoryEnm.Task.Name)
                        {
                            updateDashboardBadgeCount();
                        }

                        // Sortierung Notificationliste, damit die neueste Meldung oben steht.
                        var orderedList = new List<NotificationDataDto>(One.NotificationListManager.Instance.NotificationList);
                        // Sorts a copy newest first by comparing b to a; dates 1, 3, 2 become 3,
                        // 2, 1.
                        orderedList.Sort(delegate(NotificationDataDto a, NotificationDataDto b) { return b.Date.CompareTo(a.Date); });
                        for (var i = 0; i < orderedList.Count; i++)
                        {
                            // Moves each item to its sorted position in the live collection, so
                            // observers get Move events and not a reset: for [1,3,2] the loop
                            // moves 3 to index 0 giving [3,1,2], then 2 to index 1 giving [3,2,1].
                            One.NotificationListManager.Instance.NotificationList.Move(One.NotificationListManager.Instance.NotificationList.IndexOf(orderedList[i]), i);
                        }
                    });
                }
                // This call runs even when parsing failed, so it can receive null.
                await One.NotificationHelperManager.Instance.IntegrateNotificationDataDto(notificationDataDto);
            }
        }

        private void updateDashboardBadgeCount()
        {
            // Counts one per non-chat entry; two News, one Task and one Chat item give 3.
            var count = One.NotificationListManager.Instance.NotificationList.Where(n => n.Category != NotificationCategoryEnm.Chat.Name).Sum(x => 1);

            MessagingCenter.Send<INotificationWebsocketManager, long>(this, "DASHBOARD_UPDATE_BADGE_COUNT", count);
        }

        /// <summary>
        /// async void, so the caller continues before the status is refreshed or the event is
        /// published.
        /// </summary>
        private async void processUserStatusChanged(string data)
        {
            var userStatusDto = await JsonParser.ParseUserStatusDtoAsync(data);

            One.UserinfoManager.Instance.RefreshUserStatus(userStatusDto);

            // Republishes the raw status JSON, not the parsed object, as a USERSTATUS_CHANGED
            // AntwortDto for Prism subscribers.
            var multicastEvent = new AntwortDto { socketevent = SocketEventsEnm.USERSTATUS_CHANGED.Name, data = data };

            _eventAggregator.GetEvent<WebsocketProcessMessage>().Publish(multicastEvent);
        }

        private void OnError(object sender, ErrorEventArgs e)
        {
            // Errors without an exception are neither logged nor published.
            if (e == null || e.Exception == null) return;

            _mitaroLogger.Error(e.Exception.Message, e.Exception);

            _eventAggregator.GetEvent<WebsocketErrorMessage>().Publish(e.Exception);
        }

        private void OnClosed(object sender, CloseEventArgs e)
        {
            _mitaroLogger.Info("NotificationWebsocket Closed " + e.Reason + " WasClean: " + e.WasClean.ToString());

            // An unclean close triggers an immediate reconnect attempt; a clean close, such as one
            // from close(), reconnects only when connect has set _reconnectRequired.
            if (e.WasClean == false)
            {
                this.reconnect();
            }
            else
            {
                if (_reconnectRequired)
                {
                    // Cleared before connecting, so a later clean close does not reconnect again.
                    _reconnectRequired = false;
                    // Uses the token, aggregator and logger stored by the earlier connect call;
                    // with the socket now closed, connect takes the normal path.
                    this.connect(_token, _eventAggregator, _mitaroLogger);
                }
            }
        }

        public void connect(string token, IEventAggregator eventAggregator, IMitaroLogger mitaroLogger)
        {
            // When the socket is already open it is closed with the reconnect flag set, and
            // OnClosed then connects again with the new token.
            if (websocket.IsAlive)
            {
                // All three values are stored for the connect that OnClosed makes once this close
                // completes.
                _token = token;
                _eventAggregator = eventAggregator;
                _mitaroLogger = mitaroLogger;
                _reconnectRequired = true;
                this.close();
                return;
            }

            try
            {
                // The token travels to the server as a cookie on the websocket handshake.
                this.websocket.SetCookie(new WebSocketSharp.Net.Cookie("iplanetDirectoryPro", token));
                // Image loading is set up again on each fresh connect, so later image requests
                // carry this token.
                var configutation = new Configuration()
                {

                    HttpClient = new System.Net.Http.HttpClient(new ImageLoadingClientHandler(token))

                };
                FFImageLoading.ImageService.Instance.Initialize(configutation);
                _eventAggregator = eventAggregator;
                _mitaroLogger = mitaroLogger;

                // Connects in the background and returns at once (websocket-sharp's ConnectAsync is
                // not supported on .NET). Connection failures arrive through OnError or OnClosed,
                // not through this catch.
                System.Threading.Tasks.Task.Run(() => this.websocket.Connect());
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }
        }

        /// <summary>
        /// A clean close triggers no reconnect unless connect has set the flag.
        /// </summary>
        public void close()
        {
            websocket.Close();
        }

        public void reconnect()
        {
            // Unlike connect, this calls Connect directly on the calling thread, so when called
            // from OnClosed it holds that handler until the attempt ends.
            if (CommonUtils.isInternetAvailable())
            {
                websocket.Connect();
            }
            else
            {
                // Without internet only a warning is shown, and no later retry is scheduled here.
                DependencyServiceManager.DependencyService.Get<IMessageBar>()?.showMessage("", "Keine Internetverbindung", MessageTypeEnm.WARNING);
            }
        }
    }
}
