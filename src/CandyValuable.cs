/*
 * Lets the player who is holding a candy press interact to ask to eat it; the request goes to the
 * master client, or is handled directly in singleplayer. The host checks the request, marks the
 * candy eaten and compares what CandyEffects.HostTake returns against BowlSafeCandies. Above that
 * limit it broadcasts HandsRPC and damages the player; otherwise it broadcasts EatRPC and applies
 * the candy's effect, and in both cases it then destroys the candy. Every peer plays sounds and
 * local effects from those RPCs. A static list of live candies makes each new candy ignore
 * collisions with the ones already present.
 */
using System.Collections.Generic;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace SCPItems;

/// <summary>
/// A single candy: the player holding it presses interact to eat it. The host decides the outcome
/// and tells every client what to play and apply.
/// </summary>
internal class CandyValuable : MonoBehaviour
{
    /// <summary>Every candy that is still loose in the level, so a fresh one can be told to ignore them.</summary>
    private static readonly List<CandyValuable> all = new();

    public Candy kind;

    /// <summary>The display name shown while the candy is held.</summary>
    internal static string Name(Candy c)
    {
        // Produces the enum name followed by " Candy", for example Green gives "Green Candy".
        return c == Candy.Rainbow ? "Rainbow Candy" : c + " Candy";
    }
    private PhotonView photonView;
    private PhysGrabObject physGrabObject;
    private PhysGrabObjectImpactDetector impact;
    private float heldTime;
    /// <summary>
    /// Counts down the seconds until another eat request may be sent; each request sets it to 1, so
    /// holding the key cannot flood the host.
    /// </summary>
    private float requestCooldown;
    /// <summary>
    /// Set on the host when it accepts a request and on each peer by EatRPC or HandsRPC; afterwards
    /// Update stops showing the prompt and sending requests.
    /// </summary>
    private bool eaten;
    private Collider[] cols;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        physGrabObject = GetComponent<PhysGrabObject>();
        impact = GetComponent<PhysGrabObjectImpactDetector>();
        // Impacts can no longer break the candy, so the destroy call at the end of EatRequestRPC
        // is the path shown here for removing it.
        if (impact != null)
        {
            impact.isIndestructible = true;
            impact.destroyDisable = true;
            impact.indestructibleBreakEffects = false;
        }
    }

    private void Start()
    {
        // Passing true also collects colliders on inactive children, so they are covered by the
        // ignore pairs as well.
        cols = GetComponentsInChildren<Collider>(true);

        // Destroyed candies are purged first, since their entries would otherwise be read inside
        // the loop below.
        all.RemoveAll(candy => candy == null);
        foreach (var other in all)
        {
            foreach (var a in cols)
            {
                foreach (var b in other.cols)
                {
                    if (a != null && b != null)
                    {
                        Physics.IgnoreCollision(a, b, true);
                    }
                }
            }
        }

        all.Add(this);
    }

    private void OnDestroy()
    {
        all.Remove(this);
    }

    private void Update()
    {
        if (requestCooldown > 0f)
        {
            requestCooldown -= Time.deltaTime;
        }

        // Only the peer whose player holds the candy goes past this point; every other peer just
        // keeps heldTime at zero.
        if (eaten || physGrabObject == null || !physGrabObject.grabbedLocal)
        {
            heldTime = 0f;
            return;
        }

        heldTime += Time.deltaTime;

        if (ItemInfoUI.instance != null)
        {
            // The prompt is refreshed every frame while the candy is held.
            ItemInfoUI.instance.ItemInfoText(null, Build.UseTag(Name(kind)));
        }

        var player = PlayerController.instance;
        if (requestCooldown > 0f || player == null || player.InputDisableTimer > 0f ||
            !SemiFunc.InputDown(InputKey.Interact))
        {
            return;
        }

        requestCooldown = 1f;
        // The view ID sent is that of the holder's avatar, not the candy's, so the host knows who
        // is eating.
        var viewID = player.playerAvatarScript.photonView.ViewID;
        if (SemiFunc.IsMultiplayer())
        {
            photonView.RPC("EatRequestRPC", RpcTarget.MasterClient, viewID);
        }
        else
        {
            EatRequestRPC(viewID);
        }
    }

    [PunRPC]
    private void EatRequestRPC(int playerViewID, PhotonMessageInfo info = default)
    {
        // Non-hosts ignore the request, and once a candy is eaten any duplicate request, for
        // example from a second holder, is dropped.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || eaten)
        {
            return;
        }

        var target = SemiFunc.PlayerAvatarGetFromPhotonID(playerViewID);
        // A rejected request returns before eaten is set, so the candy stays available for a later
        // attempt.
        if (target == default || target.isDisabled || CandyEffects.IsHandless(target))
        {
            return;
        }

        eaten = true;

        // With BowlSafeCandies at 2, a return value of 3 takes the greedy branch, while a return
        // value of 2 eats the candy normally.
        if (CandyEffects.HostTake(target) > Plugin.BowlSafeCandies.Value)
        {
            if (SemiFunc.IsMultiplayer())
            {
                // RpcTarget.All includes the host, so the host plays its sounds and effects
                // through the same RPC as every client.
                photonView.RPC("HandsRPC", RpcTarget.All, playerViewID);
            }
            else
            {
                HandsRPC(playerViewID);
            }

            if (target.playerHealth != null)
            {
                target.playerHealth.HurtOther(Plugin.BowlGreedDamage.Value, target.transform.position, false);
            }
        }
        else
        {
            if (SemiFunc.IsMultiplayer())
            {
                photonView.RPC("EatRPC", RpcTarget.All, playerViewID, (int)kind);
            }
            else
            {
                EatRPC(playerViewID, (int)kind);
            }

            // Gameplay effects are applied only on the host, while the RPC handles sound and local
            // effects on each peer.
            CandyEffects.HostApply(target, kind);
        }

        // The candy is destroyed through its impact detector when it has one, and otherwise
        // through PhysGrabObject.
        if (impact != null)
        {
            impact.DestroyObject(false, true);
        }
        else
        {
            physGrabObject.DestroyPhysGrabObject();
        }
    }

    [PunRPC]
    private void EatRPC(int playerViewID, int candy, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info))
        {
            return;
        }

        // The candy is marked eaten before the player lookup, so it stops responding even if that
        // player cannot be found.
        eaten = true;

        var player = SemiFunc.PlayerAvatarGetFromPhotonID(playerViewID);
        if (player == default)
        {
            return;
        }

        var kind = (Candy)candy;

        // A coin flip picks one of two eating sounds.
        SlAssets.Play(Random.value < 0.5f ? CandyValuables.Eat : CandyValuables.Crunch,
            player.transform.position, player.transform, 0.9f);

        // Only Pink, Rainbow, Green and Red have a voice line; Yellow and Blue play none.
        var voice = kind switch
        {
            Candy.Pink => CandyValuables.Evil,
            Candy.Rainbow => CandyValuables.Rainbow,
            Candy.Green => CandyValuables.Green,
            Candy.Red => CandyValuables.Red,
            _ => null
        };
        if (voice != null)
        {
            SlAssets.Play(voice, player.transform.position, player.transform, 0.7f);
        }

        // Pink's effect runs on every peer, while every other kind is applied only on the eater's
        // own client.
        if (kind == Candy.Pink)
        {
            CandyEffects.PinkBoom(player);
        }
        else if (player.isLocal)
        {
            CandyEffects.LocalApply(kind);
        }
    }

    [PunRPC]
    private void HandsRPC(int playerViewID, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info))
        {
            return;
        }

        eaten = true;

        var player = SemiFunc.PlayerAvatarGetFromPhotonID(playerViewID);
        if (player == default)
        {
            return;
        }

        SlAssets.Play(CandyValuables.Crunch, player.transform.position, player.transform);

        if (player.isLocal && ItemInfoUI.instance != null)
        {
            ItemInfoUI.instance.ItemInfoText(null, "You took more than two.");
        }

        // Sever runs on every peer that can find the player.
        CandyEffects.Sever(player);
    }
}
