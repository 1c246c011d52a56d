// Stands in for Plugin.Messaging; the app reads CrossMessaging.Current.EmailMessenger.CanSendEmail
// and PhoneDialer.CanMakePhoneCall, and calls PhoneDialer.MakePhoneCall(number) or
// MakePhoneCall(number, null). (The mail itself goes through Xamarin.Essentials.Email.)
namespace Plugin.Messaging
{
    public static class CrossMessaging
    {
        public static MessagingImplementation Current { get; } = new MessagingImplementation();
    }

    public class MessagingImplementation
    {
        public EmailTask EmailMessenger { get; } = new EmailTask();

        public PhoneCallTask PhoneDialer { get; } = new PhoneCallTask();
    }

    public class EmailTask
    {
        /// <summary>
        /// Whether a mail app is there.
        /// </summary>
        public bool CanSendEmail { get; set; } = true;
    }

    /// <summary>
    /// The dialer of this machine: it keeps the last number handed to it and shows it.
    /// </summary>
    public class PhoneCallTask
    {
        /// <summary>
        /// Whether a dialer is there.
        /// </summary>
        public bool CanMakePhoneCall { get; set; } = true;

        /// <summary>
        /// The number of the last call, or null.
        /// </summary>
        public string LastNumber { get; set; }

        public void MakePhoneCall(string number, string name = null)
        {
            LastNumber = number;
            // The dialer shows the number it was handed (as the mail composer shows its mail).
            System.Console.WriteLine("[Anruf] " + number);
        }
    }
}
