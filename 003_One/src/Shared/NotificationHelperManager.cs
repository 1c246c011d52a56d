/*
 * Completes an incoming NotificationDataDto in place. It parses the raw Actions into ActionsList
 * and picks Image and ErrorImage from Category. For chat notifications it uses the chat's own
 * image from the local SQLite store when there is one. Init must run first, because it sets the
 * logger and the SqliteLocalDataManager that IntegrateNotificationDataDto uses. On success a
 * NotificationIntegrated message is sent through MessagingCenter.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Mitaro3Toolkit;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace One.Shared
{
    public class NotificationHelperManager : INotificationHelperManager
    {

        #region properties 

        private IMitaroLogger _mitaroLogger;
        private ILocalDataManager _localDataManager;

        #endregion

        #region public methods 

        /// <summary>
        /// Each call replaces both fields and builds a new SqliteLocalDataManager around the given
        /// logger.
        /// </summary>
        public void Init(IMitaroLogger mitaroLogger)
        {
            _mitaroLogger = mitaroLogger;
            _localDataManager = new SqliteLocalDataManager(_mitaroLogger);
        }

        public async Task IntegrateNotificationDataDto(NotificationDataDto notificationDataDto)
        {
            try
            {
                if (notificationDataDto.Actions != null)
                {
                    // ActionsList is rebuilt only when Actions is present, from its ToString form;
                    // otherwise the existing list is left as it is.
                    notificationDataDto.ActionsList = await JsonParser.ParseActionsDtoAsync(notificationDataDto.Actions.ToString());
                }
                //Set image according to notification category
                if (notificationDataDto.Category == NotificationCategoryEnm.Chat.Name)
                {
                    // Only Image may be replaced below, so ErrorImage always keeps the bundled
                    // chat icon.
                    notificationDataDto.Image = "ic_notification_chat.png";
                    notificationDataDto.ErrorImage = "ic_notification_chat.png";
                    var action = notificationDataDto?.ActionsList?.FirstOrDefault();
                    if (action != null)
                    {
                        // The first action's Data is read as an ActionChatDto, and its chatId
                        // selects the stored chat; a null or empty chat image keeps the icon.
                        var actionChatDto = JsonConvert.DeserializeObject<ActionChatDto>(notificationDataDto.ActionsList.FirstOrDefault().Data.ToString());
                        if (actionChatDto != null)
                        {
                            var chatDto = await _localDataManager.getChatById(actionChatDto.chatId);
                            if (!string.IsNullOrEmpty(chatDto?.image))
                            {
                                notificationDataDto.Image = chatDto.image;
                            }
                        }
                    }             
                }
                else if (notificationDataDto.Category == NotificationCategoryEnm.Widget.Name)
                {
                    notificationDataDto.Image = "ic_notification_widget.png";
                    notificationDataDto.ErrorImage = "ic_notification_widget.png";
                }
                else if (notificationDataDto.Category == NotificationCategoryEnm.News.Name)
                {
                    notificationDataDto.Image = "ic_notification_news.png";
                    notificationDataDto.ErrorImage = "ic_notification_news.png";
                }
                else
                {
                    notificationDataDto.Image = "ic_notification_placeholder.png";
                    notificationDataDto.ErrorImage = "ic_notification_placeholder.png";
                }
                //Send message for current page view
                MessagingCenter.Send<INotificationHelperManager>(this, "NotificationIntegrated");
            }
            catch (Exception ex)
            {
                // On any exception the error is only logged and the NotificationIntegrated message
                // is not sent; fields already set on the dto stay changed.
                _mitaroLogger.Error(ex.Message, ex);
            }
        }

        #endregion
    }
}
