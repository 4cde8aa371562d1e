/*
 * Lets a shop bottle grant a timed "steady" effect to whoever drinks from it. Each use records the
 * moment the effect ends for that player in a shared static dictionary. A Harmony patch around gun
 * shots checks that dictionary to soften recoil and spread for the holder, then puts the gun's
 * values back. SteadyHud is a single persistent object that prunes expired entries every frame.
 * For the local drinker, it also counts down, draws a timer and sounds warnings when a monster is
 * within 14 m.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SCPItems
{
    /// <summary>
    /// SCP-1853: a shop bottle with a few doses. Each dose, for a while, reduces the recoil and spread of guns
    /// held by the drinker, and warns them with a sound and a heartbeat when a monster is near.
    /// </summary>
    internal class Scp1853 : UseItem
    {
        internal const string PrefabName = "Item SCP 1853";
        internal static readonly string[] Parts = ["scp1853_body", "scp1853_glass", "scp1853_liquid"];
        /// <summary>
        /// Maps each player to the Time.time at which their dose runs out. OnUsed writes it, Steady
        /// and the gun patch read it, and SteadyHud.Update removes entries for ended, dead or
        /// disabled players.
        /// </summary>
        internal static readonly Dictionary<PlayerAvatar, float> until = new();

        protected override string Label => "SCP-1853";
        protected override float Cooldown => 3f;

        private static AudioClip use, danger, heartbeat;

        internal static void BuildAndRegister()
        {
            use = SlAssets.LoadSound("scp1853_use");
            danger = SlAssets.LoadSound("scp1853_danger");
            heartbeat = SlAssets.LoadSound("scp1853_heartbeat");

            var prefab = Build.ShopItem(PrefabName, "SCP-1853",
                "A steadying drink. For a while, guns kick much less and shoot straighter in your hands, "
                + "and your heart warns you when danger is near.",
                SemiFunc.itemType.healthPack, Plugin.SteadyPriceMin.Value, Plugin.SteadyPriceMax.Value, Parts, "Items/Item Health Pack Small", 1.3f);
            // The dose count is clamped to 1–10, so a configured 15 gives 10 doses and 0 gives 1.
            BatteryGraft.Add(prefab, Build.Bounds(Parts).size.y * 1.3f, "SCP-1853", Mathf.Clamp(Plugin.SteadyDoses.Value, 1, 10), false);
            prefab.AddComponent<Scp1853>();
            Build.Register(prefab, "SCP-1853");
        }

        /// <summary>
        /// A missing player or a missing entry both give false, as does a disabled player, even
        /// with time left.
        /// </summary>
        internal static bool Steady(PlayerAvatar player) =>
            player && until.TryGetValue(player, out float end) && Time.time < end && !player.isDisabled;

        protected override bool HostUse(PlayerAvatar player, out int data)
        {
            // Every request is accepted, and no extra data is sent with the use.
            data = 0;
            return true;
        }

        protected override void OnUsed(PlayerAvatar player, int data, bool gone)
        {
            // Every player hears the dose go down, anchored on the drinker.
            SlAssets.Play(use, player.transform.position, player.transform, 0.9f, 15f);
            // Assigning rather than adding means a second dose restarts the timer at the full
            // duration instead of stacking onto the time left.
            until[player] = Time.time + Plugin.SteadySeconds.Value;
            SteadyHud.Ensure();
            if (player.isLocal)
            {
                SteadyHud.Begin(Plugin.SteadySeconds.Value, danger, heartbeat);
            }
        }

        /// <summary>
        /// While the player last grabbing the gun is steadied, its recoil force and random spread are scaled by
        /// <see cref="Plugin.SteadyRecoil"/> for the shot and restored afterwards.
        /// </summary>
        [HarmonyPatch(typeof(ItemGun), nameof(ItemGun.ShootRPC))]
        internal static class GunPatch
        {
            [HarmonyPrefix]
            private static void Before(ItemGun __instance, out float[] __state)
            {
                __state = null;
                // A null state tells the postfix there is nothing to restore, which covers guns
                // without a grab object or last grabber.
                if (!Steady(__instance.physGrabObject ? __instance.physGrabObject.lastPlayerGrabbing : null))
                {
                    return;
                }
                // The original values are saved before scaling so the postfix can restore them.
                // For example, recoil 10 with SteadyRecoil 0.3 becomes 3 for this one shot only.
                __state = [__instance.gunRecoilForce, __instance.gunRandomSpread];
                __instance.gunRecoilForce *= Plugin.SteadyRecoil.Value;
                __instance.gunRandomSpread *= Plugin.SteadyRecoil.Value;
            }

            [HarmonyPostfix]
            private static void After(ItemGun __instance, float[] __state)
            {
                if (__state == null)
                {
                    return;
                }
                // Without this restore the scaling would compound on every steadied shot and stay
                // on the gun for later users.
                __instance.gunRecoilForce = __state[0];
                __instance.gunRandomSpread = __state[1];
            }
        }
    }

    /// <summary>
    /// Clears expired doses, shows the local player's remaining time on screen with IMGUI, and plays the danger
    /// cue and a heartbeat, quicker the nearer a monster is.
    /// </summary>
    internal class SteadyHud : MonoBehaviour
    {
        /// <summary>
        /// Created once by Ensure and kept across scene loads, so a single HUD serves every dose.
        /// </summary>
        private static SteadyHud instance;
        private float left;
        private float beatIn;
        private bool warned;
        /// <summary>
        /// Expired players are gathered here first, because removing keys from the dictionary while
        /// enumerating it would throw.
        /// </summary>
        private readonly static List<PlayerAvatar> ended = [];
        private AudioClip danger, heartbeat;

        internal static void Ensure()
        {
            if (instance)
            {
                return;
            }
            var host = new GameObject("SCPItems SCP-1853");
            DontDestroyOnLoad(host);
            instance = host.AddComponent<SteadyHud>();
        }

        internal static void Begin(float seconds, AudioClip danger, AudioClip heartbeat)
        {
            Ensure();
            instance.left = seconds;
            instance.danger = danger;
            instance.heartbeat = heartbeat;
        }

        private void Update()
        {
            if (Scp1853.until.Count > 0)
            {
                ended.Clear();
                foreach (var boost in Scp1853.until)
                {
                    if (!boost.Key || boost.Key.deadSet || boost.Key.isDisabled || Time.time >= boost.Value)
                    {
                        ended.Add(boost.Key);
                    }
                }
                foreach (var player in ended)
                {
                    Scp1853.until.Remove(player);
                }
            }
            // The countdown, sounds and HUD run only when Begin was called, which happens only for
            // a local drinker; pruning above runs regardless.
            if (left <= 0f)
            {
                return;
            }
            left -= Time.deltaTime;
            var me = PlayerController.instance ? PlayerController.instance.playerAvatarScript : null;
            if (!me || me.isDisabled)
            {
                // Ending the timer here also hides the HUD, since OnGUI draws only while time is
                // left.
                left = 0f;
                return;
            }

            // Danger: the nearest spawned monster within 14 m.
            float near = 999f;
            var director = EnemyDirector.instance;
            if (director && director.enemiesSpawned != null)
            {
                foreach (var enemy in director.enemiesSpawned)
                {
                    var body = enemy ? enemy.Enemy : null;
                    if (body && enemy.Spawned)
                    {
                        near = Mathf.Min(near, Vector3.Distance(body.transform.position, me.transform.position));
                    }
                }
            }
            if (near > 14f)
            {
                // Resetting lets the danger cue play again the next time a monster comes within 14
                // m.
                warned = false;
                return;
            }
            if (!warned)
            {
                warned = true;
                SlAssets.Play(danger, me.transform.position, me.transform, 0.5f, 15f);
            }
            beatIn -= Time.deltaTime;
            if (beatIn <= 0f)
            {
                // The beat interval and volume scale with distance: at 0 m a beat every 0.45 s at
                // 0.9 volume, at 7 m every 0.925 s, and at 14 m every 1.4 s at 0.35.
                beatIn = Mathf.Lerp(0.45f, 1.4f, near / 14f);
                SlAssets.Play(heartbeat, me.transform.position, me.transform, Mathf.Lerp(0.9f, 0.35f, near / 14f), 15f);
            }
        }

        private void OnGUI()
        {
            if (Build.MenuOpen)
            {
                return;
            }
            // Drawing only on Repaint keeps the label from being laid out for every other IMGUI
            // event in the frame.
            if (left <= 0f || Event.current.type != EventType.Repaint)
            {
                return;
            }
            // Rounding up keeps the final fraction of a second shown as 0:01; 75.3 s left reads
            // "1:16".
            int seconds = Mathf.CeilToInt(left);
            var text = $"SCP-1853   {seconds / 60}:{seconds % 60:00}";
            var style = new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.Max(12, Screen.height / 55),
                fontStyle = FontStyle.Bold
            };
            var rect = new Rect(Screen.width * 0.02f, Screen.height * 0.76f, Screen.width * 0.3f, style.fontSize * 2f);

            // A dark copy offset by 2 pixels is drawn first, then the green text over it, giving a
            // drop shadow.
            style.normal.textColor = new Color(0f, 0f, 0f, 0.6f);
            GUI.Label(new Rect(rect.x + 2f, rect.y + 2f, rect.width, rect.height), text, style);
            style.normal.textColor = new Color(0.45f, 0.9f, 0.35f, 0.95f);
            GUI.Label(rect, text, style);
        }
    }
}
