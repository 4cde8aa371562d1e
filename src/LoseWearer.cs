/*
 * Makes enemies forget the players that Unnoticed reports as hidden, run from Tick on the host.
 * Tick first clears the pack directors' shared targets, then passes each spawned enemy to Drop,
 * each inside its own try so one failure leaves the rest handled. Drop zeroes the hidden players'
 * vision entries and then, for each enemy component it finds, clears or redirects that component's
 * target, reaching private fields and methods through Get, Set and Call. Those helpers cache the
 * reflected members per runtime type and name, misses included, so each lookup happens once and a
 * missing member becomes a no-op or a default value.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace SCPItems;

/// <summary>SCP-268: while a player is hidden, the host clears that player from every spawned
/// enemy's targets and vision memory, enemy type by enemy type, through reflection where the
/// fields are not public.</summary>
static class LoseWearer
{
    // five times a second, host only, and only while someone is hidden
    static float next;

    internal static void Tick()
    {
        if (!Unnoticed.Any || !SemiFunc.IsMasterClientOrSingleplayer() || Time.time < next)
        {
            return;
        }
        // next moves 0.2 s ahead before any work, so a pass that throws is still not repeated
        // every frame.
        next = Time.time + 0.2f;

        var director = EnemyDirector.instance;
        // Without a director or its spawned list there is nothing to clear in this pass.
        if (!director || director.enemiesSpawned == null)
        {
            return;
        }
        try
        {
            ClearDirectors();
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogDebug("SCP-268: pack directors: " + e.Message);
        }
        foreach (var parent in director.enemiesSpawned)
        {
            var enemy = parent ? parent.Enemy : null;
            if (!enemy)
            {
                continue;
            }
            try
            {
                Drop(enemy);
            }
            catch (System.Exception e)
            {
                // that enemy keeps its target; the rest are still handled
                Plugin.Log.LogDebug("SCP-268: couldn't turn " + parent.name + " away: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Keyed by the object's runtime type and the member name; a null entry records a lookup that
    /// found nothing, so it is not searched again.
    /// </summary>
    static readonly Dictionary<(System.Type, string), FieldInfo> fields = new Dictionary<(System.Type, string), FieldInfo>();
    static readonly Dictionary<(System.Type, string), MethodInfo> methods = new Dictionary<(System.Type, string), MethodInfo>();

    static void Drop(Enemy e)
    {
        // vision memory of the hidden players
        if (e.HasVision && e.Vision && e.Vision.VisionsTriggered != null)
        {
            foreach (var p in Hidden())
            {
                if (p.photonView && e.Vision.VisionsTriggered.ContainsKey(p.photonView.ViewID))
                {
                    // Only entries already present are reset to 0; no key is added for a player
                    // this enemy has not seen.
                    e.Vision.VisionsTriggered[p.photonView.ViewID] = 0;
                }
            }
        }

        var go = e.gameObject;
        if (go.TryGetComponent(out EnemyBombThrower bomber))
        {
            if (Hides(bomber.playerTarget))
            {
                // Call turns the string into the matching member of the enemy's state enum, and
                // null clears the target.
                Call(bomber, "UpdateState", "Idle");
                Call(bomber, "UpdatePlayerTarget", null);
            }
            var head = Get<EnemyBombThrowerHead>(bomber, "head");
            if (head && Hides(head.playerTarget))
            {
                // the head keeps its own target
                Call(head, "UpdatePlayerTarget", null);
            }
        }

        if (go.TryGetComponent(out EnemyShadow shadow))
        {
            // two targets: the plain one and the actual one
            if (Hides(Get<PlayerAvatar>(shadow, "playerTarget")) || Hides(Get<PlayerAvatar>(shadow, "actualPlayerTarget")))
            {
                // annoyed and actualPlayerTarget are reset before UpdatePlayerTarget, so neither
                // target survives when either one was a hidden player.
                Set(shadow, "annoyed", false);
                Set(shadow, "actualPlayerTarget", null);
                Call(shadow, "UpdatePlayerTarget", null);
            }
        }

        if (go.TryGetComponent(out EnemySlowMouth mouth) && Hides(Get<PlayerAvatar>(mouth, "playerTarget")))
        {
            // attached: let go at once; the states working on the player go back
            switch (mouth.currentState)
            {
                case EnemySlowMouth.State.AttachedWall:
                    Set(mouth, "attachedTimer", 0f);
                    break;
                case EnemySlowMouth.State.InspectParasite:
                case EnemySlowMouth.State.ParasiteTick:
                case EnemySlowMouth.State.Action:
                case EnemySlowMouth.State.Action2:
                case EnemySlowMouth.State.Float:
                    mouth.UpdateState(EnemySlowMouth.State.Load);
                    break;
            }
        }

        if (go.TryGetComponent(out EnemyDuck duck) && Hides(Get<PlayerAvatar>(duck, "playerTarget")))
        {
            // the states that follow the player are sent back, out of the attack or to idle
            switch (duck.currentState)
            {
                case EnemyDuck.State.Chase:
                case EnemyDuck.State.Windup:
                    Call(duck, "UpdateState", "MoveBackToNavmesh");
                    break;
                case EnemyDuck.State.WaterAttack:
                case EnemyDuck.State.Detransform:
                case EnemyDuck.State.WaterAttackWindup:
                case EnemyDuck.State.WaterAttackDetransform:
                    Call(duck, "UpdateState", "Detransform");
                    break;
                case EnemyDuck.State.LungeAttackWindup:
                case EnemyDuck.State.LungeAttack:
                    Call(duck, "UpdateState", "Idle");
                    break;
            }
        }

        if (go.TryGetComponent(out EnemyElsa elsa) && Hides(Get<PlayerAvatar>(elsa, "playerTarget")))
        {
            // run the chase timer out
            var max = Get<float>(elsa, "chaseTimerMax");
            if (Get<float>(elsa, "chaseTimer") < max)
            {
                Set(elsa, "chaseTimer", max);
            }
        }

        if (go.TryGetComponent(out EnemyHeadGrabber grabber) && Hides(grabber.playerTarget))
        {
            Set(grabber, "nearbyHeadLogic", false);
            Call(grabber, "UpdatePlayerTarget", null);
        }

        if (go.TryGetComponent(out EnemyBirthdayBoy boy) && Hides(boy.playerTarget))
        {
            boy.playerTarget = null;
        }
        if (go.TryGetComponent(out EnemySpinny spinny) && Hides(spinny.playerTarget))
        {
            spinny.playerTarget = null;
        }

        if (go.TryGetComponent(out EnemyTricycle trike))
        {
            if (Hides(trike.playerTarget))
            {
                trike.playerTarget = null;
            }
            // The field is read as a PlayerAvatar; any other value comes back null from Get, which
            // Hides treats as not hidden.
            if (Hides(Get<PlayerAvatar>(trike, "isBlockedByPlayerAvatar")))
            {
                Set(trike, "isBlockedByPlayerAvatar", null);
            }
        }

        // the rest keep a plain playerTarget field
        ClearHolder<EnemyAnimal>(go);
        ClearHolder<EnemyHidden>(go);
        ClearHolder<EnemyValuableThrower>(go);
    }

    /// <summary>
    /// Works for any enemy type whose target sits in a field named playerTarget, public or not.
    /// </summary>
    static void ClearHolder<T>(GameObject go) where T : Component
    {
        if (go.TryGetComponent(out T holder) && Hides(Get<PlayerAvatar>(holder, "playerTarget")))
        {
            Set(holder, "playerTarget", null);
        }
    }

    static void ClearDirectors()
    {
        // the pack directors hold one target for all their members
        var bang = EnemyBangDirector.instance;
        if (bang && Hides(bang.playerTarget))
        {
            bang.playerTarget = null;
        }
        var gnomes = EnemyGnomeDirector.instance;
        if (gnomes && Hides(Get<PlayerAvatar>(gnomes, "playerTarget")))
        {
            Set(gnomes, "playerTarget", null);
        }
    }

    /// <summary>
    /// Lazily yields the hidden players from the game's player list, or nothing when there is no
    /// GameDirector.
    /// </summary>
    static IEnumerable<PlayerAvatar> Hidden()
    {
        if (!GameDirector.instance)
        {
            yield break;
        }
        foreach (var p in GameDirector.instance.PlayerList)
        {
            if (Unnoticed.Is(p))
            {
                yield return p;
            }
        }
    }

    /// <summary>
    /// A null or destroyed avatar counts as not hidden, so no caller has to test it first.
    /// </summary>
    static bool Hides(PlayerAvatar p)
    {
        return p && Unnoticed.Is(p);
    }

    static FieldInfo Field(object o, string name)
    {
        var key = (o.GetType(), name);
        if (!fields.TryGetValue(key, out var f))
        {
            fields[key] = f = AccessTools.Field(o.GetType(), name);
        }
        return f;
    }

    static T Get<T>(object o, string name)
    {
        // A missing field, a null value or a value of another type all give default(T), which is
        // null or 0.
        return Field(o, name)?.GetValue(o) is T v ? v : default;
    }

    static void Set(object o, string name, object value)
    {
        Field(o, name)?.SetValue(o, value);
    }

    static void Call(object o, string name, object arg)
    {
        var key = (o.GetType(), name);
        if (!methods.TryGetValue(key, out var m))
        {
            // the first declared one-parameter method of that name, or none
            m = null;
            // Only methods declared on the runtime type itself are searched, and the first one
            // taking a single parameter wins whatever that parameter's type.
            foreach (var candidate in AccessTools.GetDeclaredMethods(o.GetType()))
            {
                if (candidate.Name == name && candidate.GetParameters().Length == 1)
                {
                    m = candidate;
                    break;
                }
            }
            methods[key] = m;
        }
        if (m == null)
        {
            return;
        }
        // enum parameters are passed by name
        var type = m.GetParameters()[0].ParameterType;
        if (arg is string s && type.IsEnum)
        {
            // "Idle", for example, becomes the member of that name in the parameter's enum type; a
            // name the enum lacks makes Enum.Parse throw, which the try in Tick catches.
            arg = System.Enum.Parse(type, s);
        }
        m.Invoke(o, new[] { arg });
    }
}
