/*
 * Fills in display images for a notification before it is shown. Init must be called first: it
 * stores the logger and creates the SQLite-backed local data manager. Until then
 * IntegrateNotificationDataDto does nothing and sends no message. Integration parses the raw
 * Actions into ActionsList and picks an icon for each category. For chat notifications it then
 * tries to replace that icon with the image of the chat named in the first action, read from local
 * storage. On success it publishes NotificationIntegrated through MessagingCenter, and failures
 * are logged, not thrown.
 */
using Mitaro3Toolkit;
using Newtonsoft.Json;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace One.Shared
{
    public class NotificationHelperManager : INotificationHelperManager
    {
        private IMitaroLogger _mitaroLogger;
        private ILocalDataManager _localDataManager;

        /// <summary>
        /// A second call replaces both fields, creating a new local data manager.
        /// </summary>
        public void Init(IMitaroLogger mitaroLogger)
        {
            _mitaroLogger = mitaroLogger;
            _localDataManager = new SqliteLocalDataManager(_mitaroLogger);
        }

        /// <summary>
        /// Integrates the notification data dto.
        /// </summary>
        /// <param name="notificationDataDto">Notification data dto.</param>
        public async Task IntegrateNotificationDataDto(NotificationDataDto notificationDataDto)
        {
            try
            {
                if (_localDataManager != null)
                {
                    if (notificationDataDto.Actions != null)
                    {
                        // Actions holds raw JSON; its string form is parsed into the typed list
                        // read below.
                        notificationDataDto.ActionsList = await JsonParser.ParseActionsDtoAsync((notificationDataDto.Actions).ToString());
                    }

                    // Category is matched against the Name of each NotificationCategoryEnm entry;
                    // a null or unmatched category falls through to the placeholder icon.
                    if (notificationDataDto.Category == NotificationCategoryEnm.Chat.Name)
                    {
                        // Image may be replaced below by the chat's own picture, while ErrorImage
                        // keeps the bundled icon.
                        notificationDataDto.Image = "ic_notification_chat.png";
                        notificationDataDto.ErrorImage = "ic_notification_chat.png";

                        if (notificationDataDto?.ActionsList?.FirstOrDefault() != null)
                        {
                            Action firstActionDto = notificationDataDto.ActionsList.FirstOrDefault();

                            // The first action's Data is deserialized as an ActionChatDto only to
                            // obtain the chat id.
                            string data = firstActionDto.Data.ToString();

                            ActionChatDto actionChatDto = JsonConvert.DeserializeObject<ActionChatDto>(data);

                            if(actionChatDto != null)
                            {
                                ChatDto chatDto = await _localDataManager.getChatById(actionChatDto.chatId);

                                // A chat that is not found locally, or one with an empty image,
                                // leaves the bundled chat icon in place.
                                if(!string.IsNullOrEmpty(chatDto?.image))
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

                    // Sent for every category once images are set; MessagingCenter matches
                    // subscribers on sender type, so the cast to the interface is what subscribers
                    // must use.
                    MessagingCenter.Send((INotificationHelperManager)this, "NotificationIntegrated");
                }
            }
            catch (System.Exception ex)
            {
                // A failure partway, such as a parse error, keeps whatever fields were already set
                // and skips the message.
                _mitaroLogger.Error(ex.Message, ex);
            }
        }
    }
}
