using Mitaro3Toolkit;

namespace One.Shared
{
    /// <summary>
    /// Holds login-state flags shared by the websocket managers and the login flow.
    /// </summary>
    public class LogoutManager : ILogoutManager
    {
        public bool IsReLogin { get; set; }
        public bool IsFirstLogin { get; set; }

        public bool PreventWebsocketSend { get; set; }

        public LogoutManager()
        {
            // A new instance always starts as a first login.
            IsFirstLogin = true;
        }

        /// <summary>
        /// Führt die Abmeldung des Benutzers durch. Websocket-Verbindungen werden beendet,
        /// die Anmeldeeinstellungen auf Aufforderung gesetzt und der Benutzer als LastLoggedInUser beim persistenten Speicher entfernt.
        /// </summary>
        /// <param name="websocketManager"></param>
        /// <param name="notificationWebsocketManager"></param>
        public void Logout(IWebsocketManager websocketManager, INotificationWebsocketManager notificationWebsocketManager)
        {
            ISetting setting = DependencyServiceManager.DependencyService.Get<ISetting>();
            IAccountInformation accountInformation = DependencyServiceManager.DependencyService.Get<IAccountInformation>();            
            // Both sockets are closed first, which avoids a clean close with _reconnectRequired
            // set reopening the connection.
            websocketManager.close();
            notificationWebsocketManager.close();
            // Sets the login preference to IMMER, so the next start always asks for credentials.
            setting.SetLoginPreference(LoginFrequencyEnm.IMMER);
			accountInformation.ResetLastLoggedInUser();
		}
    }


}
