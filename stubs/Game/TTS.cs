// Stand-in for the game's text-to-speech: TTSVoice and TTSPronunciation (written from the plug-in's callers;
// not the game's code). Nothing is heard: the voice keeps the last text it spoke.
using System.Collections.Generic;
using Strobotnik.Klattersynth;
using UnityEngine;

public class TTSVoice : MonoBehaviour
{
    public List<KlattVoice> voices = new();
    public string lastSpokenText;

    public void TTSSpeakNow(string text, bool crouch, string localeCode = "en")
    {
        lastSpokenText = text;
    }
}

public static class TTSPronunciation
{
    public static string LocaleCodeGet(string code) => string.IsNullOrEmpty(code) ? "en" : code.ToLowerInvariant();
}
