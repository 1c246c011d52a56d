/*
 * Chat websocket contract. connect takes a token, Prism event aggregator and logger, and a
 * parameterless overload also exists. Void methods request chats, messages, contacts, Mitarbeiter,
 * clients, tours and deleted chats, and others create, update or delete chats and send messages.
 * Only send returns a Task<bool>, and IsConnected a bool. No void call hands a result back to its
 * caller.
 */
using Mitaro3Toolkit;
using Prism.Events;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace One
{
    public interface IWebsocketManager
    {
        void connect(string token, IEventAggregator eventAggregator, IMitaroLogger mitaroLogger);

        void requestChats();

        void requestMessagesForChat(long chatId);

        /// <summary>
        /// This overload adds offset and limit paging to the per-chat message request.
        /// </summary>
        void requestMessagesForChat(long chatId, long offset, long limit);

        void requestContacts();

        void requestMitarbeiter();

        void RequestClients();

        /// <summary>
        /// This is the paged form of RequestClients, with offset and limit.
        /// </summary>
        void requestClients(long offset, long limit);

        void RequestTours();

        /// <summary>
        /// patientId and ereigniszeitpunkt are nullable longs, so callers may pass null for either.
        /// </summary>
        void createChat(string groupname, List<string> participants, string imagePath, long? patientId, long? ereigniszeitpunkt, string firstMessage);

        void deleteChat(long chatId);

        void createEinzelchat(string userOpenId);

        /// <summary>
        /// tmpId is a string, the same key ILocalDataManager uses to delete offline messages.
        /// </summary>
        void sendTextMessage(long chatId, string message, long timestamp, string tmpId);

        /// <summary>
        /// It takes a List&lt;MessageDto&gt;, the type GetOfflineMessages returns, with one
        /// timestamp for the batch.
        /// </summary>
        void SendTextMessages(List<MessageDto> messages, long timestamp);

        void sendFileMessage(long chatId, string message, string filePath);

        void deleteMessages(long chatId);

        void requestChat(long chatId);

        void addUsers(long chatId, List<string> participants);

        void requestChatsPeriod();

        void requestMessagesForChatPeriod(long chatId);

        void reconnect();

        void close();

        void userHasUebergabebuch();

        void requestClient(long klientId);

        void ReadMessage(long chatId);

        void updateChat(ChatDto chatDto, List<UserDto> participants);

        void requestDeletedChats();

        /// <summary>
        /// send is the only awaitable member, and it reports a bool.
        /// </summary>
        Task<bool> send(string data);

        void connect();

        bool IsConnected();
    }
}
