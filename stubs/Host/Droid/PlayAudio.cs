// Stands in for One.Droid.PlayAudio (One.Droid/PlayAudio.cs), which plays the asset
// MessageSentAndroidSound.mp3 through Android's MediaPlayer. The host has no speaker.
using One.Droid;
using Xamarin.Forms;

[assembly: Dependency(typeof(PlayAudio))]
namespace One.Droid
{
    public class PlayAudio : IPlayAudio
    {
        /// <summary>
        /// Nothing is heard: the host has no speaker.
        /// </summary>
        public void PlayMessageSentAudio()
        {
        }
    }
}
