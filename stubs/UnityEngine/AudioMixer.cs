// Stand-in for UnityEngine.Audio's AudioMixer and AudioMixerGroup (written from the plug-in's callers; not Unity's code).
using System.Collections.Generic;

namespace UnityEngine.Audio;

public class AudioMixer : Object
{
    public List<AudioMixerGroup> groups { get; } = new List<AudioMixerGroup>();

    public AudioMixerGroup[] FindMatchingGroups(string subPath) =>
        groups.FindAll(g => g.name != null && g.name.Contains(subPath ?? "")).ToArray();
}

public class AudioMixerGroup : Object
{
    public AudioMixer audioMixer { get; }

    // The group joins its mixer's list, as groups live inside a mixer asset.
    public AudioMixerGroup(AudioMixer mixer, string name)
    {
        audioMixer = mixer;
        this.name = name;
        mixer?.groups.Add(this);
    }
}
