// Stand-in for the game's SemiFunc helpers (written from the plug-in's callers; not the game's code).
// Answers come from the live objects: PhotonNetwork's state, GameDirector's players, EnemyDirector's enemies.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public static class SemiFunc
{
    public enum itemType { healthPack, tool, melee, batteryPack, gimmick, item_small, item_upgrade, player_upgrade, power_crystal, cart, pocket_cart }

    public enum itemVolume { healthPack, small, medium, large, extraSmall, volume1, vol_2 }

    public enum CosmeticType { Hat, Snout, Glasses, BodyArmour, Helmet }

    // Host/test hook: the keys the local player holds down; InputDown is true while a key is in it.
    public static readonly HashSet<InputKey> InputHeld = new();

    public static bool InputDown(InputKey key) => InputHeld.Contains(key);

    public static bool MasterOnlyRPC(this PhotonMessageInfo info) => info.Sender == null || info.Sender.IsMasterClient;

    public static bool IsMultiplayer() => PhotonNetwork.InRoom;

    public static bool IsMasterClientOrSingleplayer() => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

    public static bool RunIsLevel() => RunManager.instance && RunManager.instance.levelIsLevel && !RunManager.instance.levelIsShop;

    public static bool RunIsShop() => RunManager.instance && RunManager.instance.levelIsShop;

    public static List<PlayerAvatar> PlayerGetList() => GameDirector.instance ? GameDirector.instance.PlayerList : new List<PlayerAvatar>();

    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int viewID) =>
        PlayerGetList().Find(p => p && p.photonView && p.photonView.ViewID == viewID);

    // The level's solid layers: walls and floors, loot, carts, doors and fixed grab objects.
    public static LayerMask LayerMaskGetVisionObstruct() =>
        LayerMask.GetMask("Default", "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "StaticGrabObject");

    public static string InputDisplayReplaceTags(string text, string tagOpen, string tagClose) =>
        text.Replace("[interact]", tagOpen + "E" + tagClose);

    public static string LocaleGetCode() => "en";

    private static Vector3 VisionPoint(PlayerAvatar p) =>
        p.PlayerVisionTarget && p.PlayerVisionTarget.VisionTransform ? p.PlayerVisionTarget.VisionTransform.position : p.transform.position;

    private static bool Clear(Vector3 from, Vector3 to, int mask) => !Physics.Linecast(from, to, mask, QueryTriggerInteraction.Ignore);

    public static List<PlayerAvatar> PlayerGetAllPlayerAvatarWithinRange(float range, Vector3 position, bool doRaycastCheck = false, LayerMask layerMask = default)
    {
        int mask = layerMask == 0 ? LayerMaskGetVisionObstruct() : layerMask;
        var found = new List<PlayerAvatar>();
        foreach (PlayerAvatar p in PlayerGetList())
        {
            if (!p || p.isDisabled) continue;
            Vector3 eyes = VisionPoint(p);
            if (Vector3.Distance(position, eyes) <= range && (!doRaycastCheck || Clear(position, eyes, mask))) found.Add(p);
        }
        return found;
    }

    public static List<PlayerAvatar> PlayerGetAllPlayerAvatarWithinRangeAndVision(float range, Vector3 position)
    {
        var found = new List<PlayerAvatar>();
        foreach (PlayerAvatar p in PlayerGetList())
            if (p && PlayerVisionCheck(position, range, p, false)) found.Add(p);
        return found;
    }

    public static bool PlayerVisionCheck(Vector3 position, float range, PlayerAvatar _player, bool previouslySeen)
    {
        if (!_player || _player.isDisabled) return false;
        Vector3 eyes = VisionPoint(_player);
        return Vector3.Distance(position, eyes) <= range && Clear(position, eyes, LayerMaskGetVisionObstruct());
    }

    public static bool PlayerVisionCheckPosition(Vector3 startPosition, Vector3 endPosition, float range, PlayerAvatar _player, bool previouslySeen)
    {
        if (!_player || _player.isDisabled) return false;
        return Vector3.Distance(startPosition, endPosition) <= range && Clear(startPosition, endPosition, LayerMaskGetVisionObstruct());
    }

    public static float PlayerNearestDistance(Vector3 position)
    {
        float best = float.MaxValue;
        foreach (PlayerAvatar p in PlayerGetList())
            if (p && !p.isDisabled) best = Mathf.Min(best, Vector3.Distance(position, VisionPoint(p)));
        return best;
    }

    public static void EnemyInvestigate(Vector3 position, float range)
    {
        if (!EnemyDirector.instance || EnemyDirector.instance.enemiesSpawned == null) return;
        foreach (EnemyParent parent in EnemyDirector.instance.enemiesSpawned)
        {
            Enemy enemy = parent ? parent.Enemy : null;
            if (enemy && parent.Spawned && enemy.HasStateInvestigate && enemy.StateInvestigate
                && Vector3.Distance(enemy.transform.position, position) <= range)
                enemy.StateInvestigate.Set(position);
        }
    }
}
