// Stands in for the plugin's platform player: there is no sound device here, so Play only counts what would have played.
using System.IO;

namespace Plugin.SimpleAudioPlayer
{
    public class SimpleAudioPlayer : ISimpleAudioPlayer
    {
        byte[] _audio;

        /// <summary>How many times a loaded sound was played.</summary>
        public int PlayCount { get; private set; }

        /// <summary>Keeps the stream's bytes when they start as an MP3 (ID3 tag or frame sync), WAV or Ogg file.</summary>
        public bool Load(Stream audioStream)
        {
            _audio = null;
            if (audioStream == null || !audioStream.CanRead)
                return false;
            var data = new MemoryStream();
            audioStream.CopyTo(data);
            byte[] bytes = data.ToArray();
            if (!IsAudio(bytes))
                return false;
            _audio = bytes;
            return true;
        }

        public void Play()
        {
            if (_audio != null)
                PlayCount++;
        }

        static bool IsAudio(byte[] b)
        {
            if (b.Length >= 3 && b[0] == 'I' && b[1] == 'D' && b[2] == '3')
                return true;
            if (b.Length >= 2 && b[0] == 0xFF && (b[1] & 0xE0) == 0xE0)
                return true;
            if (b.Length >= 12 && b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F' && b[8] == 'W' && b[9] == 'A' && b[10] == 'V' && b[11] == 'E')
                return true;
            return b.Length >= 4 && b[0] == 'O' && b[1] == 'g' && b[2] == 'g' && b[3] == 'S';
        }
    }
}
