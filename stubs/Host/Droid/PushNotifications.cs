// Stands in for One.Droid.PushNotifications and the RegistrationIntentService it starts
// (One.Droid/PushNotifications.cs, RegistrationIntentService.cs): Firebase gives the install a push token,
// which is sent to the chat server for the logged-in user and, once accepted, kept and shown as the user's token.
// The host has no Firebase: it makes up the install's token once and keeps it in the app data folder.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Mitaro3Toolkit;
using One.Host;

namespace One.Droid
{
    public class PushNotifications : IPushNotifications
    {
        /// <summary>
        /// The install's token (Firebase's instance token on a phone).
        /// </summary>
        public const string TokenFile = "push-token";

        /// <summary>
        /// The token the server accepted last (the shared preference SHAREDPREF_KEY_PUSHNOT_TOKEN on a phone).
        /// </summary>
        public const string RegisteredTokenFile = "push-token-registered";

        /// <summary>
        /// Serialises token handling so that overlapping registrations cannot register twice at once.
        /// </summary>
        private static readonly SemaphoreSlim s_locker = new SemaphoreSlim(1, 1);

        IMitaroLogger _mitaroLogger;

        /// <summary>
        /// The openId argument is not used here: the registration reads the current user itself. On Android it
        /// runs in a background service; here on a background task that the host counts as pending work.
        /// </summary>
        public void registerForPushNotifications(string openId, IMitaroLogger mitaroLogger)
        {
            _mitaroLogger = mitaroLogger;
            SynchronizationContext context = SynchronizationContext.Current;
            context?.OperationStarted();
            Task.Run(async () =>
            {
                try
                {
                    await s_locker.WaitAsync();
                    try
                    {
                        string token = GetToken();
                        _mitaroLogger?.Info("GCM Registration Token received");
                        await SendRegistrationToAppServer(token);
                    }
                    finally
                    {
                        s_locker.Release();
                    }
                }
                catch (Exception ex)
                {
                    _mitaroLogger?.Error("Failed to get a registration token", ex);
                }
                finally
                {
                    context?.OperationCompleted();
                }
            });
        }

        public void UnregisterForPushNotification()
        {
        }

        /// <summary>
        /// Made once per install and kept, as Firebase keeps its token until the app is removed.
        /// </summary>
        private static string GetToken()
        {
            string folder = HostPlatform.GetAppDataFolder();
            string path = Path.Combine(folder, TokenFile);
            if (File.Exists(path))
            {
                string stored = File.ReadAllText(path).Trim();
                if (stored.Length > 0)
                {
                    return stored;
                }
            }
            Directory.CreateDirectory(folder);
            string token = Convert.ToBase64String(Guid.NewGuid().ToByteArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_')
                + ":" + Guid.NewGuid().ToString("N");
            File.WriteAllText(path, token);
            return token;
        }

        private static async Task SendRegistrationToAppServer(string token)
        {
            // Without a logged-in user with an openId the token is not sent; the next registration tries again.
            if (CurrentUserManager.Instance.CurrentUser == null || string.IsNullOrEmpty(CurrentUserManager.Instance.CurrentUser.openId))
            {
                return;
            }
            string registeredPath = Path.Combine(HostPlatform.GetAppDataFolder(), RegisteredTokenFile);
            string currentPushNotificationTokenBackup = File.Exists(registeredPath) ? File.ReadAllText(registeredPath).Trim() : null;
            // The server is only contacted when the token has changed.
            if (!token.Equals(currentPushNotificationTokenBackup))
            {
                IChatRestful chatRestful = DependencyServiceManager.DependencyService.Get<IChatRestful>();
                bool isRegisterSuccessful = await chatRestful.RegisterTokenForPushNotification(token, CurrentUserManager.Instance.CurrentUser.openId);
                // Kept only after the server accepts it, so a failed attempt is repeated next time.
                if (isRegisterSuccessful)
                {
                    CurrentUserManager.Instance.PushNotificationToken = token;
                    File.WriteAllText(registeredPath, token);
                }
            }
        }
    }
}
