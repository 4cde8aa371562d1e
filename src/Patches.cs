/*
 * Harmony patches that tie the mod's items into the game. They keep other item text off screen
 * while a held item shows its own, force the local microphone off while Drowsy reports sleep, and
 * strip Unnoticed players from enemy player lists, distance, vision and on-screen checks and from
 * a hunter's investigate target. Touching or grabbing an enemy or switching an item on ends that
 * hiding through Unnoticed.GiveAway. Other patches drop grab hints for handless players and seed
 * purchased test items.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace SCPItems;

[HarmonyPatch]
internal static class Patches
{
    // While a held item shows its own text, text about other items is kept off the screen.
    [HarmonyPatch(typeof(ItemInfoUI), nameof(ItemInfoUI.ItemInfoText))]
    [HarmonyPrefix]
    private static bool HoldToldText(string message)
    {
        string shown = UseItem.ShowingNow;
        // Returning false skips the game's method; with nothing showing, every message passes.
        return shown == null || message == shown;
    }

    // A sleeping player's microphone stays off.
    private static readonly FieldInfo recorderField = AccessTools.Field(typeof(PlayerVoiceChat), "recorder");
    /// <summary>
    /// Looked up from the recorder's runtime type on first use, then cached.
    /// </summary>
    private static PropertyInfo transmit;

    [HarmonyPatch(typeof(PlayerVoiceChat), "TransmitEnabledTick")]
    [HarmonyPostfix]
    private static void SleepMute(PlayerVoiceChat __instance)
    {
        // Runs after the game's own tick for the local player's voice, so the false set below
        // overrides whatever that tick decided.
        if (!Drowsy.Asleep || __instance.photonView == null || !__instance.photonView.IsMine || recorderField == null) return;
        object rec = recorderField.GetValue(__instance);
        if (rec == null) return;
        if (transmit == null) transmit = AccessTools.Property(rec.GetType(), "TransmitEnabled");
        transmit?.SetValue(rec, false);
    }

    // Both of these hand back the same list when nobody is hidden, so enemies pay nothing extra then.
    [HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.PlayerGetAllPlayerAvatarWithinRange))]
    [HarmonyPostfix]
    private static void HideInRange(ref List<PlayerAvatar> __result) { Strip(ref __result); }

    [HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.PlayerGetAllPlayerAvatarWithinRangeAndVision))]
    [HarmonyPostfix]
    private static void HideInRangeAndVision(ref List<PlayerAvatar> __result) { Strip(ref __result); }

    private static void Strip(ref List<PlayerAvatar> list)
    {
        // The list is copied before removal so the game's original list stays unchanged; the ref
        // assignment hands callers the filtered copy.
        if (!Unnoticed.Any || !EnemyScope.Active || list == null || list.Count == 0) return;
        list = new List<PlayerAvatar>(list);
        list.RemoveAll(Unnoticed.Is);
    }

    [HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.PlayerNearestDistance))]
    [HarmonyPrefix]
    private static bool NearestDistance(Vector3 position, ref float __result)
    {
        // When this replaces the game's method it returns false, skipping the original.
        if (!Unnoticed.Any || !EnemyScope.Active || !GameDirector.instance) return true;
        float best = 999f;
        // Stays 9 only if no eligible player exists; otherwise the nearest distance is kept, so
        // players at 4 m and 12 m give 4.
        __result = 9f;
        foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
        {
            if (p == null || p.isDisabled || Unnoticed.Is(p)) continue;
            float d = Vector3.Distance(position, p.PlayerVisionTarget.VisionTransform.position);
            if (d < best) { best = d; __result = d; }
        }
        return false;
    }

    [HarmonyPatch(typeof(EnemyOnScreen), nameof(EnemyOnScreen.GetOnScreen))]
    [HarmonyPostfix]
    private static void HideOnScreen(PlayerAvatar _playerAvatar, ref bool __result)
    { if (__result && Unnoticed.Is(_playerAvatar)) __result = false; }

    [HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.PlayerVisionCheck))]
    [HarmonyPostfix]
    private static void HideVisionCheck(PlayerAvatar _player, ref bool __result)
    { if (__result && EnemyScope.Active && Unnoticed.Is(_player)) __result = false; }

    [HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.PlayerVisionCheckPosition))]
    [HarmonyPostfix]
    private static void HideVisionCheckPosition(PlayerAvatar _player, ref bool __result)
    { if (__result && EnemyScope.Active && Unnoticed.Is(_player)) __result = false; }

    [HarmonyPatch(typeof(EnemyHunter), nameof(EnemyHunter.InvestigateTransformGet))]
    [HarmonyPostfix]
    private static void HunterIgnoresWearer(EnemyHunter __instance)
    {
        // Clears the hunter's target when it is a hidden player's vision transform.
        if (!Unnoticed.Any || !__instance.investigatePointHasTransform || !GameDirector.instance) return;
        foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
            if (Unnoticed.Is(p) && p.PlayerVisionTarget && __instance.investigatePointTransform == p.PlayerVisionTarget.VisionTransform)
            { __instance.investigatePointHasTransform = false; __instance.investigatePointTransform = null; return; }
    }

    // Touching an enemy, directly or through something carried or tumbling, gives a hidden player away.
    [HarmonyPatch(typeof(EnemyRigidbody), "OnCollisionStay")]
    [HarmonyPrefix]
    private static void TouchGivesAway(Collision other)
    {
        if (!Unnoticed.Any || other == null || other.gameObject == null) return;
        GameObject g = other.gameObject;
        PlayerAvatar p = null;
        // A tumbling player's body counts as that player; any other grabbed object counts as its
        // first hidden grabber.
        if (g.CompareTag("Phys Grab Object"))
        {
            PhysGrabObject obj = g.GetComponent<PhysGrabObject>() ?? g.GetComponentInParent<PhysGrabObject>();
            if (obj == null) return;
            PlayerTumble tumble = obj.GetComponent<PlayerTumble>();
            if (tumble != null) p = tumble.playerAvatar;
            else foreach (PhysGrabber g2 in obj.playerGrabbing) if (g2 != null && Unnoticed.Is(g2.playerAvatar)) { p = g2.playerAvatar; break; }
        }
        else if (g.CompareTag("Player"))
        {
            // Prefers the controller's avatar, else any avatar up the hierarchy.
            PlayerController c = g.GetComponentInParent<PlayerController>();
            p = c ? c.playerAvatarScript : g.GetComponentInParent<PlayerAvatar>();
        }
        if (Unnoticed.Is(p)) Unnoticed.GiveAway(p);
    }

    // Grabbing an enemy gives a hidden player away.
    [HarmonyPatch(typeof(EnemyRigidbody), "Update")]
    [HarmonyPrefix]
    private static void GrabGivesAway(EnemyRigidbody __instance)
    {
        if (!Unnoticed.Any || !__instance.physGrabObject) return;
        List<PhysGrabber> grabbers = __instance.physGrabObject.playerGrabbing;
        for (int i = grabbers.Count - 1; i >= 0; i--)
        {
            PlayerAvatar p = grabbers[i] ? grabbers[i].playerAvatar : null;
            if (Unnoticed.Is(p)) Unnoticed.GiveAway(p);
        }
    }

    // Using an item gives a hidden player away; decided on the host.
    [HarmonyPatch(typeof(ItemToggle), nameof(ItemToggle.ToggleItemLogic))]
    [HarmonyPostfix]
    private static void UsingItemGivesAway(ItemToggle __instance, bool toggle, int player)
    {
        // Only switching on counts, and only the host decides.
        if (!toggle || !Unnoticed.Any || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        // The cap itself does not count as a use.
        if (__instance.GetComponent<CapItem>()) return;
        PlayerAvatar p = SemiFunc.PlayerAvatarGetFromPhotonID(player);
        if (Unnoticed.Is(p)) Unnoticed.GiveAway(p);
    }

    // A player with no hands gets no grab hint.
    [HarmonyPatch(typeof(Aim), nameof(Aim.SetState))]
    [HarmonyPrefix]
    private static void NoGrabHintWithoutHands(ref Aim.State _state)
    {
        // These five aim states fall back to Default for a handless local player.
        if ((_state == Aim.State.Grab || _state == Aim.State.Held || _state == Aim.State.Storage || _state == Aim.State.Heal || _state == Aim.State.Breaker) && CandyEffects.LocalHandless)
            _state = Aim.State.Default;
    }

    // Hands out one of each of the mod's items when the option is on.
    [HarmonyPatch(typeof(ItemManager), nameof(ItemManager.GetPurchasedItems))]
    [HarmonyPrefix]
    private static void GiveTestItems()
    {
        // Runs before the game reads purchases, so the seeded counts are included.
        if (!Plugin.StartWithItems.Value || !StatsManager.instance) return;
        string[] want = { "Item SCP 268", "Item SCP 018", "Item SCP 207", "Item SCP 500", "Item SCP 1576", "Item SCP 244", "Item SCP 1853", "Item SCP 2398", "Item SCP 1056", "Item SCP 178",
            "Item SCP 1499", "Item SCP 1025", "Item 3-X Particle Disruptor", "Item Jailbird", "Item Micro HID", "Item A7", "Item COM-45", "Item SCP 294 Cup", "Item SCP 662" };
        foreach (string name in want)
        {
            // Names not registered in the item dictionary are skipped.
            if (!StatsManager.instance.itemDictionary.ContainsKey(name)) continue;
            Dictionary<string, int> p = StatsManager.instance.itemsPurchased;
            // Only raises a missing or zero count to 1; higher counts stay as they are.
            if (!p.TryGetValue(name, out int c) || c < 1) p[name] = 1;
        }
    }
}
