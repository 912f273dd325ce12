// Stand-in for Unity's AudioClip (samples kept) and AudioSource (what plays is logged, nothing is heard).
using System;
using System.Globalization;

namespace UnityEngine
{
    public partial class AudioClip : Object
    {
        private float[] m_data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency == 0 ? 0f : (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (channels <= 0) throw new ArgumentException("Number of channels in clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in clip must be greater than 0");
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_data = new float[lengthSamples * channels] };
        }

        // Interleaved samples from offsetSamples (in frames); extra data past the end is dropped.
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            int start = offsetSamples * channels;
            Array.Copy(data, 0, m_data, start, Math.Min(data.Length, m_data.Length - start));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            int start = offsetSamples * channels;
            // Reading past the clip's end leaves the rest of data untouched here, whereas Unity
            // wraps the read around to the clip's start.
            Array.Copy(m_data, start, data, 0, Math.Min(data.Length, m_data.Length - start));
            return true;
        }
    }

    public partial class AudioSource : Behaviour
    {
        private float m_playStarted = -1f;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }

        public bool isPlaying => m_playStarted >= 0f && clip != null && (loop || Time.unscaledTime - m_playStarted < clip.length / Math.Max(0.01f, Math.Abs(pitch)));

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null)
            {
                Debug.LogError("PlayOneShot was called with a null audio clip.");
                return;
            }
            // Only a log line is written here: the source's volume and mute are ignored, whereas
            // Unity multiplies volumeScale by the source's volume and mute silences the sound.
            EngineHost.Write("sound " + clip.name + " volume " + volumeScale.ToString(CultureInfo.InvariantCulture) + " on " + gameObject.name);
        }

        public void Play()
        {
            if (clip == null) return;
            m_playStarted = Time.unscaledTime;
            EngineHost.Write("sound " + clip.name + " volume " + volume.ToString(CultureInfo.InvariantCulture) + " on " + gameObject.name);
        }

        public void Stop() => m_playStarted = -1f;
    }
}
