// Stand-in for the game starting up (written from the plug-in's callers; not the game's code): Boot publishes the
// template prefabs and preset assets the plug-in loads by path and makes the singletons it reads while loading;
// GenerateLevel is the host's level.
using UnityEngine;
using UnityEngine.Audio;

public static class GameHost
{
    private static bool booted;

    public static void Boot()
    {
        if (booted) return;
        booted = true;

        var audio = new GameObject("Audio Manager") { hideFlags = HideFlags.HideAndDontSave }.AddComponent<AudioManager>();
        var mixer = new AudioMixer { name = "Master Mixer" };
        audio.SoundMasterGroup = new AudioMixerGroup(mixer, "Sound Master");
        new AudioMixerGroup(mixer, "Sound Effects");
        Resources.Register("Audio/Master Mixer", mixer);

        foreach (string shader in new[] { "Standard", "Sprites/Default", "Legacy Shaders/Particles/Alpha Blended", "UI/Default",
                     "Particles/Standard Unlit", "Hidden/Internal-Colored" })
            Resources.Register("Shaders/" + shader, Shader.Find(shader));

        Templates.Build();
    }

    public static void GenerateLevel(int players = 1) => LevelGenerator.Generate(players);
}
