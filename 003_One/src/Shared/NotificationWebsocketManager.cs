/*
 * Keeps one WebSocketSharp connection to the notification server and turns its messages into local
 * state changes. connect sets the token cookie, gives the image service a handler that carries the
 * token, stores the event aggregator and logger, and opens the socket. The open, error and status
 * handlers use those stored values, so connect must run first. Each message becomes a
 * NotificationDto and is dispatched by event name: an organisation change updates the stored
 * account, clears the local database and broadcasts INTRANET_CHANGED; user additions and removals
 * update the local store; status changes are forwarded; notifications join the shared list, which
 * is resorted newest first. An unclean close reconnects at once, and a clean close reconnects only
 * when connect was called on a live socket.
 */
using System;
using System.Collections.Generic;
using One.Shared.Models;
using One.Shared;
using One.Shared.Models.Dto;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using WebSocketSharp;
using System.Net;
using System.Net.Http;
using Xamarin.Forms;
using One.Shared.Helper;
using System.Linq;
using Device = Xamarin.Forms.Device;
using Prism.Events;
using System.Timers;
using One.Shared.Models.Shared;
using ModernHttpClient;
using Xamarin.Auth;
using Mitaro3Toolkit.Shared;
using Mitaro3Toolkit;
using FFImageLoading;
using FFImageLoading.Config;
using System.Net.Http.Headers;
using System.Reflection;
using Mitaro3Toolkit.Utils;
using static One.Shared.Models.Dtos.Shared.NotificationDto;

namespace One.Shared
{
    public class NotificationWebsocketManager : INotificationWebsocketManager
    {

		/// <summary>
		/// Service name for the secure-storage account lookup when the organisation changes.
		/// </summary>
		private const string ACCOUNT_SERVICE = "de.caldelio.one";
		private const string INTRANET_CHANGED = "Das Intranet wurde gewechselt";
		ILocalDataManager _localDataManager;
        ILogoutManager _logoutManager;
        ICurrentUserManager _currentUserManager;
        private WebSocket websocket;
        private IMitaroLogger _mitaroLogger;
		private const string CATEGORY = "chat";
		private const string CHAT_ERSTELLT = "Chat erstellt.";
        /// <summary>
        /// Scratch copy, used only on iOS, to rebuild the notification list; it is reassigned for
        /// each notification.
        /// </summary>
        private List<NotificationDataDto> _tempList;
		/// <summary>
		/// Set when connect finds the socket alive. OnClosed clears it and reconnects once after
		/// the resulting clean close.
		/// </summary>
		private bool _reconnectRequired;
		/// <summary>
		/// Token kept for that deferred reconnect.
		/// </summary>
		private string _token;

        /// <summary>
        /// the url of the ws-server
        /// </summary>
        string NWSURL => ServerManager.NWSURL;

        /// <summary>
        /// Assigned only in connect.
        /// </summary>
        private IEventAggregator _eventAggregator;

        public NotificationWebsocketManager()
        {
            baseInit();

        }
        private void baseInit()
        {
            _logoutManager = One.LogoutManager.Instance;
            // _mitaroLogger is still null at this point, because the logger is only assigned in
            // connect.
            _localDataManager = new SqliteLocalDataManager(_mitaroLogger);
            _currentUserManager = One.CurrentUserManager.Instance;
            // The socket is built once, so every connect and reconnect uses the URL read at
            // construction.
            websocket = new WebSocket(NWSURL);
            websocket.OnOpen += OnOpened;
            websocket.OnMessage += OnMessageReceived;
            websocket.OnError += OnError;
            websocket.OnClose += OnClosed;
        }

        private void OnOpened(object sender, EventArgs e)
        {
            _mitaroLogger.Info("NotificationWebsocket Opened");
        }

        /// <summary>
        /// async void, so the socket's event thread gets control back at the first await and
        /// exceptions do not reach the caller.
        /// </summary>
        private async void OnMessageReceived(object sender, MessageEventArgs e)
        {
            var notificationDto = await JsonParser.ParseNotificationDtoAsync(e.Data);
            await processNotificationDto(notificationDto);
        }

		private async Task processNotificationDto(NotificationDto notificationDto)
		{
			// A message that did not parse into a DTO is dropped.
			if (notificationDto == null)
			{
				return;
			}

			var chatRestful = DependencyServiceManager.DependencyService.Get<IChatRestful>();

			// Neue Organisation hat Intranet gewechselt.
			if (notificationDto.Event == SocketEventsEnm.ORGANISATION_CHANGED.Name && notificationDto.data != null)
			{
				// Any failure in parsing or in the account update is swallowed, and the message,
				// relogin flag and database deletion below still run.
				try
				{
					var userDto = await JsonParser.ParseUserDtoAsync(notificationDto.data.ToString());
					if (userDto != null && userDto.organisation != null)
					{
						// Update der Organisation im CurrentUser-Objekt
						_currentUserManager.CurrentUser.organisation.name = userDto.organisation.name;

						// Update der Organisation im Xamarin-Store des Benutzers
						var accounts = await SecureStorageAccountStore.FindAccountsForServiceAsync(ACCOUNT_SERVICE);

						if (accounts.Any())
						{
							// The stored account is matched by username against the user's mail.
							Account account = accounts.Find(u => u.Username.Equals(userDto.mail));

							// The account is only rewritten when its stored organisation differs
							// from the new one.
							if (account != null && !(account.Properties["Organisation"].Equals(userDto.organisation.name)))
							{
								// The save runs on the main thread, and this method does not await
								// it.
								Device.BeginInvokeOnMainThread(async () =>
								{
									account.Properties["Organisation"] = userDto.organisation.name;
									account.Properties["LastLoggedInUser"] = "False";
									await SecureStorageAccountStore.SaveAsync(account, ACCOUNT_SERVICE);
								});
							}
						}
					}
				}
				catch (Exception) { }
				Device.BeginInvokeOnMainThread(() =>
				{
					DependencyServiceManager.DependencyService.Get<IMessageBar>()?.showMessage(MessageContentEnm.INTRANET_CHANGED.Title, MessageContentEnm.INTRANET_CHANGED.Message);
				});
				// The flag is set and the database deletion awaited before the broadcast, so
				// INTRANET_CHANGED subscribers find both done.
				_logoutManager.IsReLogin = true;
				await _localDataManager.deleteDatabase();

				MessagingCenter.Send(Application.Current, "INTRANET_CHANGED");
				// An organisation change ends processing; no other branch runs for it.
				return;
			}
			if (notificationDto.Event == SocketEventsEnm.ADD_ORGANISATION_USER.Name && notificationDto.data != null)
			{
				var userDto = await JsonParser.ParseUserDtoAsync(notificationDto.data.ToString());
				// Users without an openId are not saved and raise no message.
				if (userDto != null && userDto.openId != null)
				{
					await _localDataManager.saveUserDto(userDto);
					MessagingCenter.Send(Application.Current, "USER_TO_ORGANISATION_ADDED");
				}
			}
			if (notificationDto.Event == SocketEventsEnm.REMOVE_ORGANISATION_USER.Name && notificationDto.data != null)
			{
				var userDto = await JsonParser.ParseUserDtoAsync(notificationDto.data.ToString());
				if (userDto != null && userDto.openId != null)
				{
					// Removal goes by openId only.
					await _localDataManager.DeleteUserDto(userDto.openId);
					MessagingCenter.Send(Application.Current, "USER_REMOVED_FROM_ORGANISATION");
				}
			}
			if (notificationDto.Event == SocketEventsEnm.USERSTATUS_CHANGED.Name)
			{
				// data is null-checked here, like in the other branches.
				if (notificationDto.data != null)
				{
					// Not awaited, because processUserStatusChanged is async void.
					processUserStatusChanged(notificationDto.data.ToString());
				}
			}

			else if (notificationDto.Event == SocketEventsEnm.NOTIFICATION.Name && notificationDto.data != null)
			{
				var notificationDataDto = await JsonParser.ParseNotificationDataDtoAsync(notificationDto.data.ToString());
				if (notificationDataDto != null)
				{
					if (notificationDataDto.Actions != null)
					{
						// The raw Actions value is parsed into the typed ActionsList.
						notificationDataDto.ActionsList = await JsonParser.ParseActionsDtoAsync(notificationDataDto.Actions.ToString());
					}
					if (notificationDataDto.ActionsList != null)
					{
						foreach (var item in notificationDataDto.ActionsList)
						{
							if (!string.IsNullOrEmpty(item.Image))
							{
								// Action images are downloaded one after another at size 200,
								// before the notification reaches the list.
								await chatRestful.downloadImage(item.Image, false, 200);
							}
						}
					}	
					// All list changes below run on the main thread.
					Device.BeginInvokeOnMainThread(() => {
						if (NotificationListManager.Instance.NotificationList == null)
						{
							NotificationListManager.Instance.NotificationList = new ObservableCollection<NotificationDataDto>();
						}
						// Workaround für PCL-Problems in IOS
						if (Device.RuntimePlatform == "iOS")
						{
							// On iOS a new collection instance replaces the old one, so holders of
							// the list see a replacement rather than an Add.
							_tempList = new List<NotificationDataDto>(NotificationListManager.Instance.NotificationList);
							_tempList.Add(notificationDataDto);
							NotificationListManager.Instance.NotificationList = new ObservableCollection<NotificationDataDto>(_tempList);
						}
						else
						{
							NotificationListManager.Instance.NotificationList.Add(notificationDataDto);
						}
						// Only News and Task notifications update the badge, though the count
						// covers every non-Chat entry.
						if (notificationDataDto.Category == NotificationCategoryEnm.News.Name || notificationDataDto.Category == NotificationCategoryEnm.Task.Name)
						{
							updateDashboardBadgeCount();
						}
						// sortiere die Liste, ansonsten erscheinen neue Nachrichten im Socket nicht ganz oben
						// Liste nach Zeitstempel sortieren und dann an den übergebenen Index kopieren - es ist sonst nicht möglich, durch ein einfaches Sort() auf einer ObservableCollection die Items zu sortieren
						var tempLstSortNotifications = new List<NotificationDataDto>(NotificationListManager.Instance.NotificationList);
						// b is compared with a, giving newest first: dates 1, 3, 2 sort to 3, 2,
						// 1.
						tempLstSortNotifications.Sort((a, b) => b.Date.CompareTo(a.Date));
						// Each sorted item is moved to index i. For [A(1), B(3), C(2)] sorted to
						// [B, C, A]: i=0 moves B to 0 giving [B, A, C], i=1 moves C to 1 giving
						// [B, C, A], and A stays.
						for (int i = 0; i < tempLstSortNotifications.Count; i++)
						{
							NotificationListManager.Instance.NotificationList.Move(
								NotificationListManager.Instance.NotificationList.IndexOf(tempLstSortNotifications[i]), i);
						}
					});
				}

				// This runs even when the DTO is null, because it sits outside the check above.
				await NotificationHelperManager.Instance.IntegrateNotificationDataDto(notificationDataDto);
			}
		}

		/// <summary>
		/// Counts every non-Chat entry by summing 1 per item. For 5 entries with 2 Chat, it sends 3
		/// as a long.
		/// </summary>
		private void updateDashboardBadgeCount()
        {
            //update the bagde-count
            var info =
                from n in NotificationListManager.Instance.NotificationList
				where n.Category != NotificationCategoryEnm.Chat.Name
                select new { count = 1 };

            var sum = info.Sum(x => x.count);

            MessagingCenter.Send<INotificationWebsocketManager, long>(this, "DASHBOARD_UPDATE_BADGE_COUNT", sum);
        }

        /// <summary>
        /// Refreshes the stored status first, then publishes the event name and raw data through
        /// the aggregator that connect set.
        /// </summary>
        private async void processUserStatusChanged(String data)
		{
            UserStatusDto userStatusDto = await JsonParser.ParseUserStatusDtoAsync(data);
            UserinfoManager.Instance.RefreshUserStatus(userStatusDto);

			// an die Chat-Klasse weitergeben, sofern eine Verwendung stattfindet
            AntwortDto antwort = new AntwortDto();
            antwort.socketevent = SocketEventsEnm.USERSTATUS_CHANGED.Name;
            antwort.data = data;
            _eventAggregator.GetEvent<WebsocketProcessMessage>().Publish(antwort);

		}

		/// <summary>
		/// handles errors through the websocket-connection
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
        private void OnError(object sender, ErrorEventArgs e)
        {
            // Errors without an exception are neither logged nor published.
            if (e == null || e.Exception == null)
            {
                return;
            }
            _mitaroLogger.Error(e.Exception.Message, e.Exception);
            // Subscribers get the exception itself.
            _eventAggregator.GetEvent<WebsocketErrorMessage>().Publish(e.Exception);
        }

		/// <summary>
		/// Called when websocket closed.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
        private void OnClosed(object sender, CloseEventArgs e)
        {
            _mitaroLogger.Info("NotificationWebsocket Closed " + e.Reason + " WasClean: " + e.WasClean.ToString());

			// technischer Fehler im websocket, Versuche einen Reconnect
			if (!e.WasClean)
			{
				// An unclean close reconnects immediately, subject to the internet check in
				// reconnect.
				reconnect();
			}
			// erfolgte ein reconnect, so soll die Verbindung beim close erneut gestartet werden
			else if (_reconnectRequired)
			{
				// Cleared before connecting, so the next clean close does not reconnect again.
				_reconnectRequired = false;
				// Reuses the stored aggregator and logger, because the live-socket path in connect
				// stores only the token.
				connect(_token, _eventAggregator, _mitaroLogger);
			}
			
        }

		/// <summary>
		/// Connects to the ws-server
		/// </summary>
		/// <param name="token">the authentication-token as string</param>
        public void connect(string token, IEventAggregator eventAggregator, IMitaroLogger mitaroLogger)
        {
            // Connecting to an open socket closes it instead. OnClosed then connects again with
            // this token.
            if (websocket.IsAlive)
            {
                // On this path the aggregator and logger passed in are not stored; the reconnect
                // uses the earlier ones.
                _token = token;
                _reconnectRequired = true;
                close();
                return;
            }
			try
			{
                websocket.SetCookie(new WebSocketSharp.Net.Cookie("iplanetDirectoryPro", token));

                // The image service is reinitialised on every connect, so image downloads carry
                // the current token.
                var config = new Configuration
                {
                    HttpClient = new HttpClient(new ImageLoadingClientHandler(token))
                };
                ImageService.Instance.Initialize(config);
				// Stored before ConnectAsync so that OnOpened and OnError can log.
				_eventAggregator = eventAggregator;
                _mitaroLogger = mitaroLogger;
				// Returns without waiting; the outcome arrives through the open, error and close
				// handlers.
				websocket.ConnectAsync();
			}
			catch (Exception e)
			{
                _mitaroLogger.Error(e.Message, e);
			}
		}

		/// <summary>
		/// closes the ws-connection
		/// </summary>
		public void close()
        {
            // Fires OnClosed, which may reconnect depending on _reconnectRequired and whether the
            // close was clean.
            websocket.Close();
        }

		/// <summary>
		/// Connects to the ws-server.
		/// </summary>
		public void reconnect()
		{
			// The blocking Connect runs only with internet. Without it a message is shown and
			// nothing retries from here.
			if (CommonUtils.isInternetAvailable())
            {
                websocket.Connect();
            }
			else
			{
				// keine Internetverbindung, zeige Meldung
				DependencyServiceManager.DependencyService.Get<IMessageBar>()?.showMessage("", "Keine Internetverbindung", MessageTypeEnm.Error);
			}

        }
    }
}
