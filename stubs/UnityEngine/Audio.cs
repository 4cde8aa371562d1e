// Stand-in for UnityEngine's AudioClip, AudioSource and audio filters (written from the plug-in's callers; not Unity's code). No sound is output.
using UnityEngine.Audio;

namespace UnityEngine;

public enum AudioRolloffMode { Logarithmic, Linear, Custom }

public class AudioClip : Object
{
    private float[] data = new float[0];

    public int samples { get; private set; }
    public int channels { get; private set; }
    public int frequency { get; private set; }
    public float length => frequency > 0 ? (float)samples / frequency : 0f;

    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
        new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

    public bool SetData(float[] data, int offsetSamples)
    {
        int start = offsetSamples * channels;
        if (data == null || start < 0 || start > this.data.Length) return false;
        System.Array.Copy(data, 0, this.data, start, System.Math.Min(data.Length, this.data.Length - start));
        return true;
    }
}

public class AudioSource : Behaviour
{
    public AudioClip clip { get; set; }
    public float volume { get; set; } = 1f;
    public float pitch { get; set; } = 1f;
    public bool loop { get; set; }
    public float spatialBlend { get; set; }
    public float dopplerLevel { get; set; } = 1f;
    public float minDistance { get; set; } = 1f;
    public float maxDistance { get; set; } = 500f;
    public AudioRolloffMode rolloffMode { get; set; }
    public AudioMixerGroup outputAudioMixerGroup { get; set; }
    public float time { get; set; }
    public bool isPlaying { get; private set; }

    /// <summary>
    /// Playback never moves in this stub: time stays where it was, and isPlaying stays true until
    /// Stop. In Unity, a clip that is not looping stops by itself when it reaches its end.
    /// </summary>
    public void Play() => isPlaying = clip != null;

    public void Stop()
    {
        isPlaying = false;
        time = 0f;
    }
}

public class AudioHighPassFilter : Behaviour
{
    public float cutoffFrequency { get; set; } = 5000f;
    public float highpassResonanceQ { get; set; } = 1f;
}

public class AudioLowPassFilter : Behaviour
{
    public float cutoffFrequency { get; set; } = 5000f;
}

public class AudioDistortionFilter : Behaviour
{
    public float distortionLevel { get; set; } = 0.5f;
}

public class AudioEchoFilter : Behaviour
{
    public float delay { get; set; } = 500f;
    public float decayRatio { get; set; } = 0.5f;
    public float dryMix { get; set; } = 1f;
    public float wetMix { get; set; } = 1f;
}
