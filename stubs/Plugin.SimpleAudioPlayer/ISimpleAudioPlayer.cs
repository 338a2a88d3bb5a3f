// Stands in for Plugin.SimpleAudioPlayer.ISimpleAudioPlayer: the two calls the project makes.
using System.IO;

namespace Plugin.SimpleAudioPlayer
{
    public interface ISimpleAudioPlayer
    {
        /// <summary>Loads the sound; false when the stream holds no audio this player reads.</summary>
        bool Load(Stream audioStream);

        void Play();
    }
}
