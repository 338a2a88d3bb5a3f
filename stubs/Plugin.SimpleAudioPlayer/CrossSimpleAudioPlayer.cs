// Stands in for Plugin.SimpleAudioPlayer.CrossSimpleAudioPlayer: each call makes a new player.
namespace Plugin.SimpleAudioPlayer
{
    public static class CrossSimpleAudioPlayer
    {
        public static ISimpleAudioPlayer CreateSimpleAudioPlayer()
        {
            return new SimpleAudioPlayer();
        }
    }
}
