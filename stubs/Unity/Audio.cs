// Stand-in for UnityEngine's AudioClip (it holds its samples) and AudioSource (the type only); nothing is played.
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        /// <summary>Interleaved samples, channels per frame.</summary>
        internal float[] data;
        internal int channels, frequency;
        internal bool stream;

        private AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, data = new float[lengthSamples * channels], channels = channels, frequency = frequency, stream = stream };

        /// <summary>Writes from the frame at offsetSamples on, wrapping round past the end as Unity does.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (this.data.Length == 0 || offsetSamples < 0) return false;
            for (int i = 0; i < data.Length; i++) this.data[(offsetSamples * channels + i) % this.data.Length] = data[i];
            return true;
        }
    }

    /// <summary>Only named: the game's Sound.Play returns one.</summary>
    public sealed class AudioSource : Behaviour { }
}
