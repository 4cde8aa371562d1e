// Stand-in for the Klattersynth speech synthesiser's voice (written from the plug-in's callers; not its code).
using UnityEngine;

namespace Strobotnik.Klattersynth;

public class KlattVoice : MonoBehaviour
{
    public int voiceBaseFrequency;
    public float flutter;
}
