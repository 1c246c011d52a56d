/*
 * Sits between view models and the websocket connection. Request methods forward straight to
 * IWebsocketManager, the get methods turn an AntwortDto payload into typed DTOs through
 * JsonParser, and the save methods hand lists to a SQLite store. createChat validates a group
 * form, builds the participant id list with GetParticipants and sends one createChat call,
 * returning either a localized error text or an empty string. The SQLite store, the chat REST
 * service and the current-user singleton are obtained inside the constructor instead of being
 * injected.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Mitaro3Toolkit;
using Prism.Events;
using Xamarin.Forms;

namespace One
{
    
    // Diese Klasse Verwaltet alle Daten, die vom Server kommen durch die Websocket-Verbindung.
    public class RemoteDataManager
    {
        private IWebsocketManager _websocketManager;
        private IEventAggregator _eventAggregator;
        private IMitaroLogger _mitaroLogger;
        private ILocalDataManager _localDataManager;
        private IChatRestful _chatRestful;
        private ICurrentUserManager _currentUserManager;

        public RemoteDataManager(IWebsocketManager websocketManager, IEventAggregator eventAggregator,
            IMitaroLogger mitaroLogger)
        {
           
            _websocketManager = websocketManager;
            _eventAggregator = eventAggregator;
            _mitaroLogger = mitaroLogger;
            // The local store is built here from the logger, so each RemoteDataManager gets its
            // own SqliteLocalDataManager.
            _localDataManager = new SqliteLocalDataManager(_mitaroLogger);
            _chatRestful = Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IChatRestful>();
            _currentUserManager = CurrentUserManager.Instance;
        }

        public void RequestTours()
        {
            // Only this request catches and logs exceptions; the other forwarding methods let
            // websocket exceptions reach their caller.
            try
            {
                _websocketManager.RequestTours();
            }
            catch (Exception e)
            {
                _mitaroLogger.Error(e.Message, e);
            }
        }

        public void requestChats()
        {
            _websocketManager.requestChatsPeriod();
        }

        public void requestChat(long chatId)
        {
            _websocketManager.requestChat(chatId);
        }

        public void requestMessagesForChat(long chatId)
        {
            _websocketManager.requestMessagesForChat(chatId);
        }

        /// <summary>
        /// Paged variant: offset and limit go to the websocket manager unchanged.
        /// </summary>
        public void requestMessagesForChat(long chatId, long offset, long limit)
        {
            _websocketManager.requestMessagesForChat(chatId, offset, limit);
        }

        public void requestContacts()
        {
            _websocketManager.requestContacts();
        }
        
        public void requestMitarbeiter()
        {
            _websocketManager.requestMitarbeiter();
        }

        public void RequestClients()
        {
            _websocketManager.RequestClients();
        }

        public void RequestClients(long offset, long limit)
        {
            _websocketManager.requestClients(offset, limit);
        }

        public void requestUebergabebuchberechtigung()
        {
            _websocketManager.userHasUebergabebuch();
        }

        public void RequestClient(long klientId)
        {
            _websocketManager.requestClient(klientId);
        }

        /// <summary>
        /// A null answer or null payload yields an empty list, not null, so callers can iterate
        /// without checking.
        /// </summary>
        public async Task<List<MessageDto>> getMessageDtos(AntwortDto antwortDto)
        {
            List<MessageDto> messageDtos = new List<MessageDto>();
            
            if (antwortDto == null)
            {
                return messageDtos;
            }

            var data = antwortDto.data;

            if (data == null)
            {
                return messageDtos;
            }
            
            // The payload's ToString output is passed to JsonParser as the JSON text to parse.
            var jsonString = data.ToString();

            messageDtos = await JsonParser.ParseMessageDtosAsync(jsonString);

            return messageDtos;
        }

        public async Task<MessageDto> getMessageDto(AntwortDto antwortDto)
        {
            // Starts as an empty MessageDto, so a missing answer or payload returns an empty
            // object instead of null.
            MessageDto messageDto = new MessageDto();
            
            if (antwortDto == null)
            {
                return messageDto;
            }

            var data = antwortDto.data;

            if (data == null)
            {
                return messageDto;
            }
            
            var jsonString = data.ToString();
            
            messageDto = await JsonParser.ParseMessageDtoAsync(jsonString);

            return messageDto;
        }

        public async Task<List<UserDto>> getUserDtos(AntwortDto antwortDto)
        {
            List<UserDto> userDtos = new List<UserDto>();
            
            if (antwortDto == null)
            {
                return userDtos;
            }

            var data = antwortDto.data;

            if (data == null)
            {
                return userDtos;
            }

            var jsonString = data.ToString();

            userDtos = await JsonParser.ParseUserDtosAsync(jsonString);

            return userDtos;
        }

        public void saveChatDtos(List<ChatDto> chatDtos, bool checkDeleted)
        {
            _localDataManager.saveChatDtos(chatDtos, checkDeleted);
        }

        public void saveMessageDtos(List<MessageDto> messageDtos, long chatId, bool checkDeleted)
        {
            _localDataManager.saveMessageDtos(messageDtos, chatId, checkDeleted);
        }

                
        /// <summary>
        /// Returns an empty string once a chat request has been sent, otherwise the localized text
        /// of the first check that failed; nothing is sent when a check fails.
        /// </summary>
        public string createChat(GroupCarouselViewPageItem selectedItem)
        {
            if (!CommonUtils.isInternetAvailable()) return AppResources.keine_internetverbindung;
            var selectedParticipants = GetParticipants(selectedItem.Users);
            // GetParticipants adds the current user to any non-empty list, so a count of 1 means
            // nobody else was selected; for example, two selected users give 3 ids and pass.
            if (selectedParticipants == null || selectedParticipants.Count <= 1) return AppResources.keine_teilnehmer;
            if (string.IsNullOrEmpty(selectedItem.Gruppenname)) return AppResources.gruppenname_fehlt;
            // IsBusy is raised before the Uebergabebuch checks, and those two checks lower it
            // again when they reject.
            selectedItem.IsBusy = true;
            
            if (selectedItem.IsUebergabebuch)
            {
                if (selectedItem.SelectedPatient == null)
                {
                    selectedItem.IsBusy = false;
                    return AppResources.kein_patient;
                }
                // This future check runs on Ereigniszeitpunkt even when IsEreigniszeitpunktChecked
                // is false.
                if (selectedItem.Ereigniszeitpunkt > DateTime.Now)
                {
                    selectedItem.IsBusy = false;
                    return AppResources.ereigniszeitpunkt_in_zukunft;
                }
                long? ereigniszeitpunktLong = null;
                if (selectedItem.IsEreigniszeitpunktChecked)
                {
                    // The day comes from Ereigniszeitpunkt and the hours, minutes and seconds from
                    // EreigniszeitpunktTime; a time of 14:30:05 gives that day at 14:30:05 with
                    // zero milliseconds.
                    DateTime ereigniszeitpunkt = new DateTime(selectedItem.Ereigniszeitpunkt.Year,
                        selectedItem.Ereigniszeitpunkt.Month, selectedItem.Ereigniszeitpunkt.Day,
                        selectedItem.EreigniszeitpunktTime.Hours, selectedItem.EreigniszeitpunktTime.Minutes,
                        selectedItem.EreigniszeitpunktTime.Seconds);
                    ereigniszeitpunktLong = ereigniszeitpunkt.MillisecondsFromDateTime();
                }
                
                // The patient id is sent only for Uebergabebuch chats, the timestamp only when the
                // checkbox is set, and the media path only when a file was chosen.
                if(selectedItem.GroupMediaFile != null)
                    _websocketManager.createChat(selectedItem.Gruppenname, selectedParticipants, selectedItem.GroupMediaFile.Path, selectedItem.SelectedPatient.id, selectedItem.IsEreigniszeitpunktChecked ? ereigniszeitpunktLong : null, selectedItem.ErsteMessage);
                else
                    _websocketManager.createChat(selectedItem.Gruppenname, selectedParticipants, null, selectedItem.SelectedPatient.id, selectedItem.IsEreigniszeitpunktChecked ? ereigniszeitpunktLong : null, selectedItem.ErsteMessage);
            }
            else
            {
                if (selectedItem.GroupMediaFile != null)
                    _websocketManager.createChat(selectedItem.Gruppenname, selectedParticipants, selectedItem.GroupMediaFile.Path, null, null, selectedItem.ErsteMessage);
                else
                    _websocketManager.createChat(selectedItem.Gruppenname, selectedParticipants, null, null, null, selectedItem.ErsteMessage);
            }

            return "";
        }

        /// <summary>
        /// Collects the openIds of selected users, skipping entries whose status is
        /// alleListElement, then appends the current user's openId; null or empty input returns an
        /// empty list without the current user.
        /// </summary>
        private List<string> GetParticipants(System.Collections.ObjectModel.ObservableCollection<UserDto> users)
        {
            List<string> selectedUsersOpenIds = new List<string>();

            if (users == null || users.Count == 0) return selectedUsersOpenIds;

            foreach (var us in users)
            {
                if (!us.isSelected) continue;
                if (us.status != "alleListElement")
                {
                    selectedUsersOpenIds.Add(us.openId);
                }
            }

            // Appended after the loop with no condition, so it is present even when no user in a
            // non-empty list was selected.
            selectedUsersOpenIds.Add(_currentUserManager.CurrentUser.openId);

            return selectedUsersOpenIds;
        }

        /// <summary>
        /// Forwards the chat and its full participant list to the websocket manager unchanged.
        /// </summary>
        public void updateChat(ChatDto chatDto, List<UserDto> participants)
        {
            _websocketManager.updateChat(chatDto, participants);
        }
        
    }
}
