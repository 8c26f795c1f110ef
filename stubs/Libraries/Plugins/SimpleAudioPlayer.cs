// Stand-in for Xam.Plugin.SimpleAudioPlayer: keeps the loaded sound's bytes and counts plays; nothing is heard.
using System.IO;

namespace Plugin.SimpleAudioPlayer
{
    public interface ISimpleAudioPlayer
    {
        bool Load(Stream audioStream);

        void Play();
    }

    public static class CrossSimpleAudioPlayer
    {
        public static ISimpleAudioPlayer Current { get; } = new SimpleAudioPlayerImplementation();
    }

    internal class SimpleAudioPlayerImplementation : ISimpleAudioPlayer
    {
        internal byte[] LoadedBytes { get; private set; }

        internal int PlayCount { get; private set; }

        public bool Load(Stream audioStream)
        {
            var bytes = new MemoryStream();
            audioStream.CopyTo(bytes);
            LoadedBytes = bytes.ToArray();
            return true;
        }

        /// <summary>
        /// Nothing is heard, unlike the plugin, which plays the loaded sound; only PlayCount goes
        /// up.
        /// </summary>
        public void Play()
        {
            PlayCount++;
        }
    }
}
