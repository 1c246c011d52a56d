// Stands in for One.Droid.PlayAudio (004_One/src/Droid/PlayAudio.cs), which plays the asset
// MessageSentAndroidSound.mp3 through Android's MediaPlayer. The host has no speaker: it records what it played.
using System;
using System.Collections.Generic;
using Mitaro3Toolkit;
using One.Droid;
using Xamarin.Forms;

[assembly: Dependency(typeof(PlayAudio))]
namespace One.Droid
{
    public class PlayAudio : IPlayAudio
    {
        public const string MessageSentSound = "MessageSentAndroidSound.mp3";

        private static readonly object s_lock = new object();
        private static readonly List<string> s_played = new List<string>();

        /// <summary>
        /// The sounds played so far, oldest first.
        /// </summary>
        public static IReadOnlyList<string> Played
        {
            get { lock (s_lock) { return s_played.ToArray(); } }
        }

        /// <summary>
        /// Any failure is logged and not rethrown, as on Android.
        /// </summary>
        public void PlayMessageSentAudio()
        {
            var _mitaroLogger = DependencyServiceManager.DependencyService.Get<IMitaroLogger>();
            try
            {
                lock (s_lock)
                {
                    s_played.Add(MessageSentSound);
                }
            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
            }
        }
    }
}
