/*
 * Turns Firebase data messages into Android notifications. OnMessageReceived takes the JSON string
 * under the notificationData key, parses it and hands it to CreateNotification. That method skips
 * the post when the same chat is already on screen. Otherwise it builds a high-importance channel,
 * an intent back to MainActivity carrying the chat and notification ids, and the notification
 * itself. SendNotification builds a similar notification from a PushNotificationDataDto, prefixing
 * the title with a per-chat counter kept in a static dictionary that clearMessageCount resets.
 * isChatOpen reads the live Xamarin.Forms page stack, so it reflects whatever page is showing when
 * the message arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Media;
using Android.OS;
using Mitaro3Toolkit.Droid;
using Firebase.Messaging;
using Newtonsoft.Json.Linq;
using One.ViewModels;
using One.Views;
using Xamarin.Forms;
using ForegroundColorSpan = Android.Text.Style.ForegroundColorSpan;

namespace One.Droid
{
    [Service(Exported = false, Name = "de.caldelio.one.OneGcmListenerService"), IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class OneGcmListenerService : FirebaseMessagingService
    {

        // Used both to create the channel and to build each notification, so both always refer to
        // the same channel.
        public const string CHANNEL_ID = "de.caldelio.one";
        public const string CHANNEL_NAME = "Channel One";

        public override void OnMessageReceived(RemoteMessage message)
        {
            base.OnMessageReceived(message);

            // A missing key leaves the string null, so the message is ignored by the check below.
            string notificationJSONString = null;
            message.Data?.TryGetValue("notificationData", out notificationJSONString);
            JObject notification = null;

            if (notificationJSONString != null)
            {
                // Malformed JSON is only logged; notification stays null and nothing is posted.
                try
                {
                    notification = JObject.Parse(notificationJSONString);
                }
                catch(Exception ex)
                {
                    MitaroLogging.Instance.Error(ex.Message, ex);
                }   

                if (notification != null)
                {
                    CreateNotification(notification);
                }
            }
        }

        private void CreateNotification(JObject notification)
        {
            string text = "";
            string head = "";
            string category = "";
            long chatId = 0;
            string id = "";

            // The JObject indexer gives null for an absent key, and casting that to string gives
            // null, so missing body, head or id do not throw here.
            text = (string)notification["body"];
            head = (string)notification["head"];
            id = (string)notification["id"];

            // Only chat messages carry a chat id, parsed from summaryKey. A missing or non-numeric
            // summaryKey is logged and leaves chatId at 0, and the notification is still posted.
            try
            {
                category = (string)notification["category"];
                if (!string.IsNullOrEmpty(category) && category == "chat")
                {
                    chatId = long.Parse((string)notification["summaryKey"]);
                }
            }
            catch (Exception ex)
            {
                MitaroLogging.Instance.Error(ex.Message, ex);
            }

            // A notification for the chat the user is looking at is dropped. Non-chat messages
            // keep chatId 0, which matches only an open chat whose id is 0.
            if (isChatOpen(chatId))
            {
                return;
            }

            // Create notification manager
            var manager = (NotificationManager)GetSystemService(Context.NotificationService);

            // Creating a channel that already exists does not fail, so this can run on every
            // message. On Android, the sound and audio attributes take effect only when the
            // channel is first created.
            var notificationChannel = new NotificationChannel(CHANNEL_ID, CHANNEL_NAME, NotificationImportance.High);
            notificationChannel.SetSound(
                    RingtoneManager.GetDefaultUri(RingtoneType.Notification),
                    new AudioAttributes.Builder()
                        .SetContentType(AudioContentType.Sonification)
                        .SetUsage(AudioUsageKind.Notification)
                        .Build());
            manager.CreateNotificationChannel(notificationChannel);

            // Create an intent to show UI

            var uiIntent = new Intent(this, typeof(MainActivity));
            uiIntent.AddFlags(ActivityFlags.ClearTop); // clear all UI above first page on top of stack

            // package data with additional context information
            uiIntent.SetAction("ACTION_NOTIFICATION");

            // The ids are nested in a bundle under BUNDLE_EXTRA_GCM, so the receiving activity
            // must fetch that bundle before reading the two keys.
            var nbundle = new Bundle();
            nbundle.PutLong("BUNDLE_EXTRA_GCM_CHATID", chatId);
            nbundle.PutString("BUNDLE_EXTRA_GCM_NOTIFICATIONID", id);

            uiIntent.PutExtra("BUNDLE_EXTRA_GCM", nbundle);

            // The request code is derived from the notification and chat ids, so each notification
            // keeps its own PendingIntent and its own extras.
            int requestCode = unchecked((id ?? string.Empty).GetHashCode() * 31 + chatId.GetHashCode());
            // The unchecked arithmetic above wraps on overflow instead of throwing. For chatId 5
            // the long hash is 5, so the code is the id hash times 31 plus 5. UpdateCurrent
            // replaces extras only when the same request code comes again.
            var pendingIntent = PendingIntent.GetActivity(this, requestCode, uiIntent, PendingIntentFlags.UpdateCurrent);

            // create the notification 
            var builder = new Notification.Builder(this, CHANNEL_ID);  
            builder.SetSmallIcon(Resource.Drawable.notification_default)
                    .SetContentTitle(head)
                    .SetContentText(text)
                    .SetAutoCancel(true)
                    .SetContentIntent(pendingIntent);

            // The notification id string is the tag and 0 the fixed number, so a later message
            // with the same id replaces the earlier one, while distinct ids stack.
            manager.Notify(id, 0, builder.Build());

        }

        // Walks from the top modal page through the selected tab and its navigation stack to a
        // MessagePhonePage. It returns true only when that page's view model has the given chat
        // selected. Any other page shape returns false, and any exception is logged and also
        // returns false, so the notification is shown.
        private bool isChatOpen(long chatId)
        {
            try
            {
                // LastOrDefault gives the top of the modal stack, or null when the stack is empty,
                // in which case the type test below fails.
                Page lastModalPage = Xamarin.Forms.Application.Current.MainPage.Navigation.ModalStack.LastOrDefault();

                if (lastModalPage is AppTabbedPage)
                {
                    Page selectedPage = ((AppTabbedPage)lastModalPage).CurrentPage;
                    if (selectedPage is OneNavigationPage)
                    {
                        Page currentPage = ((OneNavigationPage)selectedPage).CurrentPage;
                        if (currentPage is MessagePhonePage)
                        {
                            object b = currentPage.BindingContext;
                            if (b is MessagePhonePageViewModel)
                            {
                                ChatDto openChat = ((MessagePhonePageViewModel)b).SelectedChat;
                                // A null SelectedChat yields null here, which never equals a long,
                                // so having no chat open gives false.
                                if (openChat?.chatId == chatId)
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                MitaroLogging.Instance.Error(ex.Message, ex);
                return false;
            }
        }

        // Builds title and body either straight from the DTO or, when actions are present, from
        // the chat in an openChat action. Each title advances that chat's counter by one.
        private async void SendNotification(PushNotificationDataDto pushNotificationDataDto)
        {
            string messageBody = "";
            string messageTitle = "";
            long chatId = 0;
            // Without actions, chatId comes from summaryKey, which must be numeric or long.Parse
            // throws. Example: if chat 7 has had two messages, the title becomes "(3) " followed
            // by head.
            if (pushNotificationDataDto.actions == null || string.IsNullOrEmpty(pushNotificationDataDto.actions.ToString()))
            {
                chatId = long.Parse(pushNotificationDataDto.summaryKey);
                messageBody = pushNotificationDataDto.body;
                messageTitle = string.Format("({0}) {1}", getMessageCount(chatId), pushNotificationDataDto.head);
            }
            else
            {
                PushNotificationActionDto pushNotificationActionDto = await JsonParser.ParsePushNotificationActionDtoAsync(pushNotificationDataDto.actions.ToString());
                if (pushNotificationActionDto != null)
                {
                    List<PushNotificationActionDataDto> actionsData = await JsonParser.ParsePushNotificationActionDataDtosAsync(pushNotificationActionDto.data.ToString());
                    if (actionsData != null && actionsData.Count > 0)
                    {
                        // Every openChat entry overwrites chatId, body and title, so the last one
                        // wins, and entries for other services are ignored. If none match, chatId
                        // stays 0 and title and body stay empty.
                        foreach (PushNotificationActionDataDto actionData in actionsData)
                        {
                            if (actionData.service.Equals("openChat"))
                            {
                                ChatDto chat = await JsonParser.ParseChatDtoAsync(actionData.data.ToString());
                                chatId = chat.chatId;
                                if (string.IsNullOrEmpty(chat.lastMessage))
                                {
                                    messageBody = pushNotificationDataDto.body;
                                }
                                else
                                {
                                    messageBody = chat.lastMessage;
                                }
                                messageTitle = string.Format("({0}) {1}", getMessageCount(chat.chatId), chat.name);
                            }
                        }
                    }
                }
            }

            var pushNotificationActivityIntent = new Intent(this, typeof(MainActivity));
            pushNotificationActivityIntent.AddFlags(ActivityFlags.ClearTop); // clear all UI above first page on top of stack
            // package data with additional context information
            pushNotificationActivityIntent.SetAction("ACTION_NOTIFICATION");
            var nbundle = new Bundle();
            nbundle.PutLong("BUNDLE_EXTRA_GCM_CHATID", chatId);
            nbundle.PutString("BUNDLE_EXTRA_GCM_NOTIFICATIONID", pushNotificationDataDto.id);
            pushNotificationActivityIntent.PutExtra("BUNDLE_EXTRA_GCM", nbundle);

            // Request code 0 with UpdateCurrent means every notification from this method shares
            // one PendingIntent, whose extras are replaced by the latest call.
            var pendingIntent = PendingIntent.GetActivity(this, 0, pushNotificationActivityIntent, PendingIntentFlags.UpdateCurrent);

            var notificationBuilder = new Notification.Builder(this)
                                          .SetSmallIcon(Resource.Drawable.notification_default)
                                          .SetContentTitle(messageTitle)
                                          .SetContentText(messageBody)
                                          .SetAutoCancel(true)
                                          .SetSound(RingtoneManager.GetDefaultUri(RingtoneType.Notification))
                                          .SetContentIntent(pendingIntent);
            var notificationManager = (NotificationManager)GetSystemService(NotificationService);
            // The chat id doubles as the notification id, so a new message for the same chat
            // replaces its previous notification. The id must fit in an int for int.Parse to
            // succeed.
            notificationManager.Notify(int.Parse(chatId.ToString()), notificationBuilder.Build());
        }

        // Static, so counts keyed by chat id are shared by every service instance for the life of
        // the process.
        private static Dictionary<long, int> mapMessageCount = new Dictionary<long, int>();

        // Increments and stores the count for chatId, starting at 1 for an unseen chat. Example:
        // three calls for chat 7 return 1, 2, 3.
        private int getMessageCount(long chatId)
        {
            int count = 0;
            if (mapMessageCount.ContainsKey(chatId))
            {
                count = (int)mapMessageCount[chatId];
                count += 1;
            }
            else
            {
                count = 1;
            }
            mapMessageCount[chatId] = count;
            return count;
        }

        // Resets a known chat to 0 so its next getMessageCount returns 1. Unknown chats are left
        // absent, which gives the same next result.
        public static void clearMessageCount(long chatId)
        {
            if (mapMessageCount.ContainsKey(chatId))
            {
                mapMessageCount[chatId] = 0;
            }
        }
    }
}
