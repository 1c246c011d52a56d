// Stands in for the Mitaro3Toolkit library: its message bar (IMessageBar, MessageTypeEnm, MessageBar),
// written from the app's calls.
using System;

namespace Mitaro3Toolkit
{
    /// <summary>
    /// The app uses both spellings of some values, so all eight exist.
    /// </summary>
    public enum MessageTypeEnm
    {
        Alert,
        DANGER_WARNING,
        Error,
        INFO,
        Info,
        SUCCESS,
        Success,
        WARNING
    }

    public interface IMessageBar
    {
        void showMessage(string title, string message, MessageTypeEnm type = MessageTypeEnm.Info);
    }

    /// <summary>
    /// The host has a text screen, so the bar is a line on the console; it is called from websocket
    /// threads too, and a console line needs no UI thread.
    /// </summary>
    public class MessageBar : IMessageBar
    {
        /// <summary>
        /// The last line shown, "[MessageBar:type] title: message".
        /// </summary>
        public static string LastMessage { get; private set; }

        public void showMessage(string title, string message, MessageTypeEnm type = MessageTypeEnm.Info)
        {
            string line = $"[MessageBar:{type}] {title}: {message}";
            LastMessage = line;
            Console.Out.WriteLine(line);
        }
    }
}
