/*
 * Notification websocket contract: connect takes a token, Prism event aggregator and logger, while
 * reconnect and close take none.
 */
using Mitaro3Toolkit;
using Prism.Events;

namespace One
{
    public interface INotificationWebsocketManager
    {
        void connect(string token, IEventAggregator eventAggregator, IMitaroLogger mitaroLogger);

        void reconnect();

        void close();
    }
}
