/*
 * Plays the bundled asset MessageSentAndroidSound.mp3 once through a new MediaPlayer; any failure
 * to open, prepare or start it is logged instead of thrown.
 */
using System;
using Android.App;
using Android.Media;
using Mitaro3Toolkit;
using Mitaro3Toolkit.DependencyServiceManager;
using One.Droid;
using Xamarin.Forms;

[assembly: Dependency(typeof(PlayAudio))]
namespace One.Droid
{
    public class PlayAudio : IPlayAudio
    {
        public void PlayMessageSentAudio()
        {
            var _mitaroLogger = DependencyServiceManager.DependencyService.Get<IMitaroLogger>();
            try
            {
                MediaPlayer player = new MediaPlayer();
                var fd = Android.App.Application.Context.Assets.OpenFd("MessageSentAndroidSound.mp3");
                // The asset is read through its file descriptor with a start offset and length,
                // because an asset file is stored inside the app package.
                player.SetDataSource(fd.FileDescriptor, fd.StartOffset, fd.Length);
                player.Prepare();
                player.Start();
            }
            catch (Exception ex)
            {
                _mitaroLogger.Error(ex.Message, ex);
            }
        }
    }
}
