/*
 * Darkens the lights near a point for a set time, tracking each touched light in a record that
 * keeps its state from before the blackout and a count of the blackouts holding it. Begin lazily
 * creates one persistent host object and starts a Run coroutine on it for each call, so several
 * blackouts can run at once over the same records. Run gathers the prop lights, prop emissions and
 * other Light components in range, drives them through Set for a flicker, a dark hold and a
 * flicker back, and then hands them to Release. Release restores a light only when its count
 * reaches zero, and GameLightsOut, checked before every Set and Release, rewrites the level-light
 * records once extraction is complete.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace SCPItems;

/// <summary>Every powered light in a radius flickers, stays dark for a while and comes back. The
/// prop lights and emissions are driven through their own scripts with their originals remembered,
/// the other Light components by hand; overlapping blackouts share each light by a count.</summary>
class Blackouts : MonoBehaviour
{
    /// <summary>
    /// Created on the first Begin and kept across scene loads, so the records outlive a level until
    /// a Run notices a new one.
    /// </summary>
    static Blackouts instance;

    /// <summary>
    /// A record keeps the state from before the first overlapping blackout took the object, plus
    /// how many running blackouts hold it; the record is removed when that count returns to zero.
    /// </summary>
    class Prop { public float original; public bool wasOff; public int count; }
    class Emit { public Color original; public bool wasOff; public int count; }
    class Plain { public float intensity; public bool enabled; public int count; }

    readonly Dictionary<PropLight, Prop> props = new Dictionary<PropLight, Prop>();
    readonly Dictionary<PropLightEmission, Emit> emissions = new Dictionary<PropLightEmission, Emit>();
    readonly Dictionary<Light, Plain> plain = new Dictionary<Light, Plain>();
    LevelGenerator level;

    internal static void Begin(Vector3 at, float radius, float seconds)
    {
        if (!instance)
        {
            var go = new GameObject("SCPItems Blackouts");
            DontDestroyOnLoad(go);
            instance = go.AddComponent<Blackouts>();
        }
        // Each call starts its own coroutine on the shared instance and never stops an earlier
        // one, so overlapping blackouts are settled only through the counts in the records.
        instance.StartCoroutine(instance.Run(at, radius, seconds));
    }

    static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

    IEnumerator Run(Vector3 at, float radius, float seconds)
    {
        // A different LevelGenerator means the recorded objects belong to the old level, so every
        // record is dropped before new ones are taken.
        if (level != LevelGenerator.Instance)
        {
            level = LevelGenerator.Instance;
            props.Clear();
            emissions.Clear();
            plain.Clear();
        }

        // Lists every object this run counted, so Release later decrements exactly those counts.
        var mine = new List<object>();
        var lightManager = LightManager.instance;
        if (lightManager)
        {
            for (int i = 0; i < lightManager.propLights.Count; i++)
            {
                var pl = lightManager.propLights[i];
                if (!pl || !pl.lightComponent || Vector3.Distance(pl.transform.position, at) > radius)
                {
                    continue;
                }
                // Only the first blackout to reach a light records its state; a later overlapping
                // one would see already dimmed values, so it reuses the record.
                if (!props.TryGetValue(pl, out var p))
                {
                    props[pl] = p = new Prop { original = pl.originalIntensity, wasOff = pl.turnedOff };
                }
                p.count++;
                mine.Add(pl);
            }
            for (int i = 0; i < lightManager.propEmissions.Count; i++)
            {
                var pe = lightManager.propEmissions[i];
                if (!pe || !pe.material || Vector3.Distance(pe.transform.position, at) > radius)
                {
                    continue;
                }
                if (!emissions.TryGetValue(pe, out var e))
                {
                    emissions[pe] = e = new Emit { original = pe.originalEmission, wasOff = pe.turnedOff };
                }
                e.count++;
                mine.Add(pe);
            }
        }

        var all = FindObjectsByType<Light>(FindObjectsSortMode.None);
        for (int i = 0; i < all.Length; i++)
        {
            var l = all[i];
            // Lights carrying a PropLight are skipped because the first loop drives them through
            // their script; directional lights are skipped whatever the radius.
            if (!l || l.type == LightType.Directional || l.GetComponent<PropLight>() ||
                Vector3.Distance(l.transform.position, at) > radius)
            {
                continue;
            }
            // the flashlights belong to the players
            if (l.GetComponentInParent<PlayerAvatar>() || l.GetComponentInParent<FlashlightController>())
            {
                continue;
            }
            // A light that is already recorded is counted even while disabled, since another
            // running blackout turned it off.
            if (!plain.TryGetValue(l, out var f))
            {
                if (!l.enabled)
                {
                    continue; // one already out, by this or something else: its state is not ours
                }
                plain[l] = f = new Plain { intensity = l.intensity, enabled = l.enabled };
            }
            f.count++;
            mine.Add(l);
        }

        // flicker, hold dark, flicker back, then restore
        var t = 0f;
        // t grows by a fixed 0.08 however long the random wait was, so there are always 8 random
        // on/off steps (t = 0, 0.08, up to 0.56), lasting about 0.4 to 1 second in all.
        while (t < 0.6f) { Set(mine, UnityEngine.Random.value < 0.5f); yield return new WaitForSeconds(UnityEngine.Random.Range(0.05f, 0.12f)); t += 0.08f; }
        t = 0f;
        // Darkness is reapplied every 0.25 s rather than once, overriding anything that relights a
        // light; seconds = 10 gives 40 steps, and zero or less skips the dark hold.
        while (t < seconds) { Set(mine, false); yield return new WaitForSeconds(0.25f); t += 0.25f; }
        // i = 0 to 3 gives off, on, off, on, so the lights are lit when Release runs.
        for (int i = 0; i < 4; i++) { Set(mine, i % 2 == 1); yield return new WaitForSeconds(0.1f); }
        Release(mine);
    }

    /// <summary>
    /// Only records of level lights are rewritten, to zero intensity or black with wasOff set, so
    /// later Set calls keep them dark and Release puts them back as off.
    /// </summary>
    void GameLightsOut()
    {
        // once all extraction points are done the level lights stay out: nothing restores them
        if (!RoundDirector.instance || !RoundDirector.instance.allExtractionPointsCompleted)
        {
            return;
        }
        foreach (var pair in props)
        {
            if (pair.Key && pair.Key.levelLight)
            {
                pair.Value.original = 0f;
                pair.Value.wasOff = true;
            }
        }
        foreach (var pair in emissions)
        {
            if (pair.Key && pair.Key.levelLight)
            {
                pair.Value.original = Color.black;
                pair.Value.wasOff = true;
            }
        }
    }

    /// <summary>
    /// Writes the on or off state into each counted object; an object whose record is gone, for
    /// example cleared by a Run on a new level, is left alone.
    /// </summary>
    void Set(List<object> mine, bool on)
    {
        GameLightsOut();
        foreach (var o in mine)
        {
            if (o is PropLight pl && pl && props.TryGetValue(pl, out var p))
            {
                var intensity = on ? p.original : 0f;
                // The light's own originalIntensity is overwritten as well, and turnedOff stays
                // true when the record says the light was off before the blackout.
                pl.originalIntensity = intensity;
                pl.turnedOff = !on || p.wasOff;
                if (pl.lightComponent)
                {
                    pl.lightComponent.intensity = intensity;
                }
                if (pl.hasHalo && pl.halo)
                {
                    pl.halo.enabled = on && !p.wasOff;
                }
            }
            else if (o is PropLightEmission pe && pe && emissions.TryGetValue(pe, out var e))
            {
                var color = on ? e.original : Color.black;
                pe.originalEmission = color;
                pe.turnedOff = !on || e.wasOff;
                if (pe.material)
                {
                    pe.material.SetColor(EmissionColorId, color);
                }
            }
            else if (o is Light l && l && plain.TryGetValue(l, out var f))
            {
                // Only enabled is toggled here; intensity is never changed by Set and is written
                // back by Release.
                l.enabled = on && f.enabled;
            }
        }
    }

    /// <summary>
    /// Decrements each count this run added; at zero the saved state is written back and the record
    /// removed, otherwise the object stays with the other blackout.
    /// </summary>
    void Release(List<object> mine)
    {
        GameLightsOut();
        foreach (var o in mine)
        {
            if (o is PropLight pl && pl && props.TryGetValue(pl, out var p))
            {
                if (--p.count <= 0)
                {
                    pl.originalIntensity = p.original;
                    pl.turnedOff = p.wasOff;
                    // Intensity is written only to a light whose GameObject is active in the
                    // hierarchy, while originalIntensity and turnedOff are restored regardless.
                    if (pl.lightComponent && pl.gameObject.activeInHierarchy)
                    {
                        pl.lightComponent.intensity = p.original;
                    }
                    if (pl.hasHalo && pl.halo)
                    {
                        pl.halo.enabled = !p.wasOff;
                    }
                    props.Remove(pl);
                    continue;
                }
            }
            if (o is PropLightEmission pe && pe && emissions.TryGetValue(pe, out var e))
            {
                if (--e.count <= 0)
                {
                    pe.originalEmission = e.original;
                    pe.turnedOff = e.wasOff;
                    if (pe.material)
                    {
                        pe.material.SetColor(EmissionColorId, e.original);
                    }
                    emissions.Remove(pe);
                    continue;
                }
            }
            if (o is Light l && l && plain.TryGetValue(l, out var f))
            {
                if (--f.count <= 0)
                {
                    l.enabled = f.enabled;
                    l.intensity = f.intensity;
                    plain.Remove(l);
                    continue;
                }
            }
            // Reached only for a PropLight whose count is still above zero; this run's last
            // flicker step left it lit, so it is darkened again at once.
            if (o is PropLight sw && sw && props.ContainsKey(sw))
            {
                // still held by another blackout: it stays dark
                Set(new List<object> { sw }, false);
            }
        }
    }
}
