// Stand-in for the game's PhysAttribute and PhysAudio presets and its Sound settings class
// (written from the plug-in's callers; not the game's code).
using UnityEngine;

public class PhysAttribute : ScriptableObject
{
}

public class PhysAudio : ScriptableObject
{
    public Sound impactLight, impactMedium, impactHeavy, breakLight, breakMedium, breakHeavy, destroy;
}

[System.Serializable]
public class Sound
{
    public AudioClip[] Sounds;
    public AudioManager.AudioType Type;
    public float Volume = 1f, VolumeRandom, Pitch = 1f, PitchRandom;
}
