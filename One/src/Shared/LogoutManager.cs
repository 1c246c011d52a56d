using Mitaro3Toolkit.Shared;

namespace One.Shared
{
    /// <summary>
    /// Holds login-state flags that are shared across websocket reconnects and logout.
    /// </summary>
    public class LogoutManager : ILogoutManager
    {
        // Sonderstatus wird benötigt um beim Logout zu prüfen ob sich derselbe User anmeldet.
        public bool IsReLogin { get; set; }

        // Verhindert doppeltes Anlegen von Listen beim Reconnect zum Websocket.
        public bool IsFirstLogin { get; set; }

        // Verhindert, dass im Hintergrund weiterhin die Websockets Daten senden
        public bool PreventWebsocketSend { get; set; }

        public LogoutManager()
        {
            // Starts true so that the first connection after construction is treated as the first
            // login.
            IsFirstLogin = true;
        }

        public void Logout(IWebsocketManager websocketManager, INotificationWebsocketManager notificationWebsocketManager)
        {
            var setting = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<ISetting>();
            var accountInformation = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IAccountInformation>();

            // Both sockets are closed before the login preference is reset, so no more socket
            // events are processed during logout.
            websocketManager.close();
            notificationWebsocketManager.close();

            // The preference is set to IMMER, so the next start asks for a login again.
            setting.SetLoginPreference(LoginFrequencyEnm.IMMER);
            accountInformation.ResetLastLoggedInUser();
        }
    }
}
