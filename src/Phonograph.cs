using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace SCPItems;

/// <summary>
/// While in a level, the phonograph nearest the local player moves dead players' voices to its horn
/// and filters them. Living players and the local player are left alone.
/// </summary>
internal class Phonograph : UseItem
{
    internal const string PrefabName = "Item SCP 1576";
    internal static readonly string[] Parts = { "scp1576_body", "scp1576_belt" };
    private static AudioClip crank, off;
    private static AudioClip loop;
    /// <summary>
    /// Maps each voice this instance has moved to the filters it enabled. A key being present means
    /// that voice is currently routed.
    /// </summary>
    private readonly Dictionary<PlayerVoiceChat, Filters> routed = new();
    private AudioSource crackle;

    // The instances currently active, so the ear-picking does not have to search the level for a phonograph every frame.
    private static readonly List<Phonograph> live = new();

    private class Filters { public AudioHighPassFilter high; public AudioDistortionFilter dist; public AudioEchoFilter echo; }

    protected override string Label => "SCP-1576";
    protected override bool Reusable => true;

    internal static void BuildAndRegister()
    {
        crank = SlAssets.LoadSound("scp1576_crank");
        off = SlAssets.LoadSound("scp1576_off");
        loop = SlAssets.LoadSound("scp1576_loop");
        GameObject go = Build.ShopItem(PrefabName, "SCP-1576", "A phonograph that never stops playing. The dead can be heard through its horn.",
            SemiFunc.itemType.tool, Plugin.PhonoPriceMin.Value, Plugin.PhonoPriceMax.Value, Parts, "Items/Item Health Pack Small", 1.4f);
        Build.ShopSlot(go, SemiFunc.itemVolume.vol_2, 0.94f);
        go.AddComponent<Phonograph>();
        Build.Register(go, "SCP-1576");
    }

    protected override void Awake()
    {
        base.Awake();
        if (itemToggle != null) itemToggle.disabled = true;  // Nothing about it switches on, so no logic for it to run.
    }

    protected override bool HostUse(PlayerAvatar player, out int data) { data = 0; return false; }

    // Unused: the real work happens in 'LateUpdate'.
    protected override void OnUsed(PlayerAvatar player, int data, bool gone) { }

    /// <summary>
    /// Paired with OnDisable, which removes it. Destroyed entries are skipped in Nearest.
    /// </summary>
    private void OnEnable() { live.Add(this); }

    private static bool Playing => SemiFunc.RunIsLevel();

    // Nearest to a position: whoever is supposed to hear it is the one nearest the horn.
    private static Phonograph Nearest(Vector3 from)
    {
        // Compares squared distances. On a tie the earlier entry in 'live' wins, and an empty list
        // gives null.
        Phonograph best = null; float bestd = float.MaxValue;
        foreach (Phonograph p in live)
        {
            if (p == null) continue;
            float d = (p.transform.position - from).sqrMagnitude;
            if (d < bestd) { bestd = d; best = p; }
        }
        return best;
    }

    private void LateUpdate()
    {
        if (!Playing)
        {
            if (crackle != null) Stop();
            return;
        }
        // A null 'crackle' means the loop has not started, so the crank sound plays once per
        // start.
        if (crackle == null) { crackle = SlAssets.Loop(loop, transform, 0.2f); SlAssets.Play(crank, transform.position, transform, 0.6f); }
        PlayerAvatar me = PlayerController.instance ? PlayerController.instance.playerAvatarScript : null;
        // Every phonograph but the nearest one unroutes, so only the nearest holds the dead voices
        // on this client.
        if (me == null || me.isDisabled || RunManager.instance == null || Nearest(me.transform.position) != this) { Unroute(); return; }
        Vector3 at = transform.position + Vector3.up * 0.35f;  // About where someone standing there would hear it, rather than at the floor.
        foreach (PlayerVoiceChat vc in RunManager.instance.voiceChats)
        {
            if (vc == null || vc.playerAvatar == null || vc.playerAvatar.isLocal || vc.audioSource == null) continue;
            if (!vc.playerAvatar.isDisabled) { if (routed.ContainsKey(vc)) Restore(vc); continue; }  // They are alive again, so their voice is in the room again.
            // Filters are added once per routing. The output, blend, 14 m range and position are
            // set again every frame.
            if (!routed.ContainsKey(vc)) routed[vc] = AddFilters(vc.gameObject);
            vc.audioSource.outputAudioMixerGroup = vc.mixerMicrophoneSound;  // The same destination as someone speaking into their microphone, so the mixer treats them like one.
            vc.audioSource.spatialBlend = 1f;
            vc.audioSource.maxDistance = 14f;
            vc.transform.position = at;
        }
    }
    private static Filters AddFilters(GameObject go)
    {
        // Existing filter components are reused, so repeated routing never stacks duplicates.
        Filters f = new Filters
        {
            high = go.GetComponent<AudioHighPassFilter>() ?? go.AddComponent<AudioHighPassFilter>(),
            dist = go.GetComponent<AudioDistortionFilter>() ?? go.AddComponent<AudioDistortionFilter>(),
            echo = go.GetComponent<AudioEchoFilter>() ?? go.AddComponent<AudioEchoFilter>()
        };
        // A 900 Hz high-pass, distortion, and a 45 ms echo with the dry signal kept at full level.
        f.high.cutoffFrequency = 900f; f.high.highpassResonanceQ = 1.6f;
        f.dist.distortionLevel = 0.55f;
        f.echo.delay = 45f; f.echo.decayRatio = 0.3f; f.echo.wetMix = 0.35f; f.echo.dryMix = 1f;
        f.high.enabled = f.dist.enabled = f.echo.enabled = true;
        return f;
    }

    private void Restore(PlayerVoiceChat vc)
    {
        // A voice that another phonograph has taken over in the meantime is left to it.
        if (live.Exists(p => p != this && p != null && p.routed.ContainsKey(vc))) { routed.Remove(vc); return; }
        // Filters are only disabled, not removed, so a later AddFilters turns the same components
        // back on.
        if (routed.TryGetValue(vc, out Filters f) && f != null)
        {
            if (f.high) f.high.enabled = false;
            if (f.dist) f.dist.enabled = false;
            if (f.echo) f.echo.enabled = false;
        }
        routed.Remove(vc);
        if (vc == null || vc.audioSource == null) return;
        // A voice still dead goes back to the spectate mixer, 2D blend and a far-off position. A
        // revived player's source is left as it is.
        if (vc.playerAvatar != null && vc.playerAvatar.isDisabled)
        {
            vc.audioSource.outputAudioMixerGroup = vc.mixerMicrophoneSpectate;
            vc.audioSource.spatialBlend = 0f;
            vc.transform.position = new Vector3(1000f, 1000f, 1000f);
        }
    }

    // Nobody should stay routed to this phonograph.
    private void Unroute()
    {
        if (routed.Count == 0) return;
        // Iterates over a copy because Restore removes keys from 'routed'.
        foreach (PlayerVoiceChat vc in new List<PlayerVoiceChat>(routed.Keys)) Restore(vc);
    }

    private void Stop()
    {
        Unroute();
        if (crackle != null) UnityEngine.Object.Destroy(crackle.gameObject);
        crackle = null;
        // The off sound plays only while still in a level.
        if (Playing) SlAssets.Play(off, transform.position, null, 0.8f);
    }

    private void OnDisable()
    {
        // Removed from 'live' first, so Nearest cannot pick an instance that is going away.
        live.Remove(this);
        if (crackle != null) Stop(); else Unroute();
    }
}
