/*
 * One synchronous call, PlayMessageSentAudio, with no arguments and no result.
 */
namespace One
{
    public interface IPlayAudio
    {
        void PlayMessageSentAudio();
    }
}
