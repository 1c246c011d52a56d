/*
 * Declares the asynchronous server calls the app makes for chats, users, files and notifications.
 * Every member returns a Task, so callers await the network result instead of blocking on it.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace One
{
    /// <summary>
    /// REST access for the chat service: messages, users, profile fields, files and
    /// notifications.
    /// </summary>
    public interface IChatRestful
    {
        Task<List<MessageDto>> GetNachrichtenAsync(long chatId);
        Task<UserDto> GetBenutzerAsync();
        /// <summary>
        /// inPublicFolder picks where the file is stored.
        /// </summary>
        Task downloadImage(string imagePath, bool inPublicFolder, int downsizeRate);
        Task<string> uploadFile(string filePath);
        Task<List<UserinfoDto>> getUserinformation();
        /// <summary>
        /// Overloads the list call: without a userId it returns every user's info as a list, and
        /// with one it returns a single entry.
        /// </summary>
        Task<UserinfoDto> getUserinformation(string userId);
        /// <summary>
        /// Gives the same user's info as a string-keyed dictionary rather than a typed UserinfoDto.
        /// </summary>
        Task<Dictionary<string, object>> getUserinformationDict(string userId);
        /// <summary>
        /// Takes the change as a ready-made JSON string, so the caller does the serialising.
        /// </summary>
        Task<string> updateUserinformation(string json, string userId);
        Task<List<CustomFieldDto>> getCustomFields();
        Task downloadImageVollbild(string imagePath, bool inPublicFolder);
        Task downloadFile(string filePath);
        Task ping();
        Task<bool> RegisterTokenForPushNotification(string pushNotificationToken, string openId);
        Task<bool> DeleteNotification(string notificationId);
        Task<bool> DeleteAllNotifications();
        Task<ErrorMessageDto> InviteMailsToIntranet(string json);
        Task<bool> IsCareplanServerAvailable();
        Task<bool> IsDatenbankServerAvailable();
    }
}
