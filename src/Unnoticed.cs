/*
 * Keeps a reference count of players that enemies should not see, all in static state. Add raises
 * a player's count, puts their steamID on the current EnemyDirector's debugNoVision list if it is
 * not there yet, and makes spawned enemies drop them at once. Remove lowers the count, and only at
 * zero does it take the id off, and only if this class put it there. Tick must run every frame to
 * hold each player's enemyVisionFreezeTimer at zero and to purge destroyed avatars. Each entry
 * point first checks whether the director has changed, and if so all state is dropped.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SCPItems
{
    /// <summary>
    /// Players that enemies do not see.
    /// </summary>
    static class Unnoticed
    {
        /// <summary>
        /// Counts how many times each player was made unnoticed: two Adds need two Removes before
        /// the player is seen again.
        /// </summary>
        static readonly Dictionary<PlayerAvatar, int> players = new Dictionary<PlayerAvatar, int>();
        /// <summary>
        /// Records which ids this class itself put on the list, so ids that other code put there
        /// survive Remove.
        /// </summary>
        static readonly HashSet<PlayerAvatar> addedToNoVision = new HashSet<PlayerAvatar>();
        static EnemyDirector director;

        /// <summary>Called for each player that stops being unnoticed on their own.</summary>
        internal static System.Action<PlayerAvatar> OnGivenAway;

        internal static bool Any => players.Count > 0;

        /// <summary>
        /// Unity's bool conversion makes a destroyed avatar count as not unnoticed.
        /// </summary>
        internal static bool Is(PlayerAvatar p) => p && players.ContainsKey(p);

        internal static void Add(PlayerAvatar p)
        {
            if (!p)
            {
                return;
            }

            // Sync runs before counting, so a count left over from an earlier director never
            // carries into the new one.
            Sync();

            players.TryGetValue(p, out int n);
            players[p] = n + 1;

            List<string> noVision = EnemyDirector.instance ? EnemyDirector.instance.debugNoVision : null;
            if (noVision != null && !noVision.Contains(p.steamID))
            {
                noVision.Add(p.steamID);
                addedToNoVision.Add(p);
            }

            // Runs on every Add, even when the player was already counted, so enemies that spotted
            // them since are cleared again.
            Forget(p);
        }

        internal static void Remove(PlayerAvatar p)
        {
            if (!p || !players.TryGetValue(p, out int n))
            {
                return;
            }

            if (n > 1)
            {
                players[p] = n - 1;
                return;
            }

            players.Remove(p);
            if (addedToNoVision.Remove(p) && EnemyDirector.instance)
            {
                EnemyDirector.instance.debugNoVision.Remove(p.steamID);
            }
        }

        /// <summary>Stop being unnoticed at once, whatever the count, and
        /// tell whoever listens.</summary>
        internal static void GiveAway(PlayerAvatar p)
        {
            if (!Is(p))
            {
                return;
            }

            // Forcing the count to one makes the following Remove take the full path, taking the
            // player off the list and off debugNoVision, however many Adds there were.
            players[p] = 1;
            Remove(p);
            OnGivenAway?.Invoke(p);
        }

        /// <summary>
        /// Run every frame. Drops players that are gone and keeps the others'
        /// vision freeze timer at zero.
        /// </summary>
        internal static void Tick()
        {
            Sync();
            if (players.Count == 0)
            {
                return;
            }

            List<PlayerAvatar> gone = null;
            // Destroyed players are only collected here and removed after the loop, because
            // removing from a Dictionary while enumerating its keys throws.
            foreach (PlayerAvatar p in players.Keys)
            {
                if (!p)
                {
                    (gone ?? (gone = new List<PlayerAvatar>())).Add(p);
                    continue;
                }

                p.enemyVisionFreezeTimer = 0f;
            }
            if (gone != null)
            {
                foreach (PlayerAvatar p in gone)
                {
                    players.Remove(p);
                    // Their id leaves the no-vision list too, so they are seen if they come back.
                    if (addedToNoVision.Remove(p) && EnemyDirector.instance) EnemyDirector.instance.debugNoVision.Remove(p.steamID);
                }
            }

            LoseWearer.Tick();
        }

        static void Forget(PlayerAvatar p)
        {
            EnemyDirector d = EnemyDirector.instance;
            if (!d || d.enemiesSpawned == null || !p.photonView)
            {
                return;
            }

            // Enemy vision is keyed by the player's Photon view id, so an avatar without a
            // photonView is skipped.
            int view = p.photonView.ViewID;
            foreach (EnemyParent parent in d.enemiesSpawned)
            {
                Enemy enemy = parent ? parent.Enemy : null;
                if (!enemy)
                {
                    continue;
                }

                if (enemy.HasVision && enemy.Vision && enemy.Vision.VisionTriggered != null
                    && enemy.Vision.VisionTriggered.ContainsKey(view))
                {
                    enemy.Vision.VisionTriggered[view] = false;
                }
                if (enemy.TargetPlayerAvatar == p)
                {
                    // An enemy that was chasing this player has its chase disabled for 1 second.
                    enemy.DisableChase(1f);
                }
            }
        }

        static void Sync()
        {
            // The ids were added to the old director's list, so on a new instance the counts and
            // the record are cleared rather than applied to the new one.
            if (director != EnemyDirector.instance)
            {
                director = EnemyDirector.instance;
                players.Clear();
                addedToNoVision.Clear();
            }
        }
    }
}
