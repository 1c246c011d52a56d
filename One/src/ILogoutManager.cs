/*
 * Logout contract with three settable flags for re-login, first login and blocking websocket
 * sends.
 */
namespace One
{
    public interface ILogoutManager
    {
        bool IsReLogin { get; set; }
        bool IsFirstLogin { get; set; }
        bool PreventWebsocketSend { get; set; }

        /// <summary>
        /// Both websocket managers are passed in rather than held by this contract.
        /// </summary>
        void Logout(IWebsocketManager websocketManager, INotificationWebsocketManager notificationWebsocketManager);
    }
}
