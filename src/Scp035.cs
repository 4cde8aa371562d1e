/*
 * Turns a small loot item into a mask that ends up on a player's face, drains that player's health
 * and sends chat lines from them. Every client runs Update to handle its own put-on key, play
 * whispers and check whether its player can see the item, and it reports put-on requests and
 * sightings to the host. The host times how long one player holds the item, picks a seen player
 * after a delay, and broadcasts WearRPC; while the mask is worn, the host moves the rigidbody onto
 * the face and removes the mask on death or when another player grabs it. WearRPC and TakeOffRPC
 * run on all clients and keep the wearer, the hidden item parts and a separate face copy in step.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;


using UnityEngine;
using UnityEngine.AI;
using Photon.Pun;
using REPOLib.Modules;
using SCPItems;

namespace SCPItems;

internal class Scp035 : MonoBehaviour
{
    internal static readonly string[] Parts = { "scp035" };

    /// <summary>
    /// Height the mask mesh is treated as having: PutOnFace divides by it so the worn copy spans
    /// the measured head height, e.g. span 0.3 with fit 1 gives scale 0.3 / 0.22 ≈ 1.36.
    /// </summary>
    private const float MaskHeight = 0.22f;

    /// <summary>
    /// Shared by all instances and filled once by the first Start, which loads clips named
    /// scp035_whispers1 onward.
    /// </summary>
    private static readonly AudioClip[] whispers = new AudioClip[1];

    private static readonly string[] Taken = { "Oh. Oh, that's better.", "I can see so much more now.", "It fits. It fits perfectly." };

    private static readonly string[] Wearing = {
        "I feel wonderful. Don't you want to feel like this?", "We should keep going. Deeper.",
        "Nobody's taking this off me.", "Why are you all looking at me like that?",
        "It's not talking to me. Stop asking."
    };

    private PhysGrabObject grab;
    private PhotonView view;
    private Collider[] colliders;
    private Renderer[] modelRenderers;
    private Mesh mesh;
    private Material material;

    /// <summary>
    /// Null means the mask is not worn; most of Update branches on it.
    /// </summary>
    private PlayerAvatar wearer;
    /// <summary>
    /// Host-only hold timer: heldFor counts while the same first grabber keeps holding.
    /// </summary>
    private PlayerAvatar heldBy;
    private float heldFor;
    /// <summary>
    /// Set per client after one successful sight report, and cleared only by TakeOffRPC.
    /// </summary>
    private bool reportedSeen;
    private float lookTimer;
    private float mutterIn, whisperIn, drainIn;

    /// <summary>
    /// Host-only set of player view IDs that reported seeing the mask; chooseIn below zero means no
    /// choice is pending.
    /// </summary>
    private readonly HashSet<int> seenBy = new HashSet<int>();
    private float chooseIn = -1f;

    /// <summary>
    /// Zero until the host's first FixedUpdate after wearing, which TakeOff uses to fall back to
    /// the wearer's current position.
    /// </summary>
    private Vector3 lastFeet;
    private Vector3 lastFacing = Vector3.forward;

    /// <summary>
    /// The visible worn copy, parented to the head; faceRef is the cosmetic renderer whose
    /// visibility and layer it mirrors.
    /// </summary>
    private GameObject face;
    private Renderer faceRef;

    internal static void BuildAndRegister()
    {
        GameObject go = Build.Loot("Valuable SCP-035", Build.SmallLoot, Parts,
            ValuableVolume.Type.Small, Plugin.MaskValueMin.Value, Plugin.MaskValueMax.Value, 1.05f, 1.5f);
        Build.Feel(go, "Light+", "Strong+", "Ceramic Small");
        go.AddComponent<Scp035>();
        Build.RegisterLoot(go, Plugin.MaskInLevels.Value);
    }

    private static bool IsHost => SemiFunc.IsMasterClientOrSingleplayer();

    private void Start()
    {
        grab = GetComponent<PhysGrabObject>();
        view = GetComponent<PhotonView>();
        colliders = GetComponentsInChildren<Collider>(true);

        Transform model = transform.Find("SL Model");
        modelRenderers = model ? model.GetComponentsInChildren<Renderer>(true) : new Renderer[0];
        MeshFilter mf = model ? model.GetComponentInChildren<MeshFilter>() : null;
        if (mf)
        {
            mesh = mf.sharedMesh;
            Renderer r = mf.GetComponent<Renderer>();
            if (r) material = r.sharedMaterial;
        }

        if (!whispers[0])
            for (int i = 0; i < whispers.Length; i++) whispers[i] = SlAssets.LoadSound($"scp035_whispers{i + 1}");

        whisperIn = Random.Range(20f, 40f);
    }

    /// <summary>
    /// In multiplayer, sightings and put-on requests go only to the master, and wear or take-off
    /// goes to everyone; in single player the handler runs directly, and any name other than the
    /// three checked falls through to TakeOffRPC.
    /// </summary>
    private void Send(string rpc, params object[] args)
    {
        bool targeted = rpc == "SeenRPC" || rpc == "PutOnRPC";
        if (SemiFunc.IsMultiplayer() && view)
            view.RPC(rpc, targeted ? RpcTarget.MasterClient : RpcTarget.All, args);
        else if (rpc == "WearRPC") WearRPC((int)args[0]);
        else if (rpc == "PutOnRPC") PutOnRPC((int)args[0], default);
        else if (rpc == "SeenRPC") SeenRPC((int)args[0], default);
        else TakeOffRPC();
    }

    private void Update()
    {
        if (!grab) return;

        if (!wearer)
        {
            // Shows the use tag only while the local player holds the unworn mask.
            if (grab.grabbedLocal && ItemInfoUI.instance)
                ItemInfoUI.instance.ItemInfoText(null, Build.UseTag("SCP-035"), false);

            // Asks the host to put the mask on the local player; the host decides in PutOnRPC.
            if (grab.grabbedLocal && SemiFunc.RunIsLevel() && PlayerAvatar.instance
                && PlayerAvatar.instance.photonView && PlayerController.instance
                && PlayerController.instance.InputDisableTimer <= 0f
                && SemiFunc.InputDown(InputKey.Interact))
                Send("PutOnRPC", PlayerAvatar.instance.photonView.ViewID);

            if (!SemiFunc.RunIsLevel()) return;

            // Counts only during a level; the first whisper comes after 20–40 s, later ones every
            // 40–80 s, and each client plays it only if its own player is within 6 units.
            if ((whisperIn -= Time.deltaTime) <= 0f)
            {
                whisperIn = Random.Range(40f, 80f);
                PlayerAvatar local = PlayerAvatar.instance;
                if (local && Vector3.Distance(local.transform.position, transform.position) < 6f)
                    SlAssets.Play(whispers[Random.Range(0, whispers.Length)], transform.position, transform, 0.35f, 6f);
            }

            if (IsHost) HeldTooLong();
            // Items in the cart, truck or extraction point are neither looked for nor chosen,
            // which also pauses a pending choice.
            if (!Secured) { Look(); if (IsHost) Choose(); }
        }
        else
        {
            // Refreshed each frame with a short duration, so the protection lapses soon after the
            // mask comes off.
            grab.OverrideIndestructible(0.2f);
            // The wearer's own client drops any grab, so the wearer cannot hold their own mask.
            if (wearer.isLocal && grab.grabbedLocal && PhysGrabber.instance)
                PhysGrabber.instance.ReleaseObject(view ? view.ViewID : -1, 0.1f);

            if (IsHost)
            {
                if (wearer.deadSet || wearer.isDisabled || !wearer.gameObject.activeInHierarchy)
                {
                    TakeOff();
                    return;
                }

                // Another player's grab removes the mask through TakeOffRPC alone, without
                // TakeOff's teleport, so the item stays where it was pulled.
                foreach (var pg in grab.playerGrabbing)
                    if (pg && pg.playerAvatar && pg.playerAvatar != wearer)
                    {
                        Plugin.Log.LogInfo($"SCP-035: {pg.playerAvatar.name} pulled it off.");
                        Send("TakeOffRPC");
                        grab.OverrideKinematic(0f);
                        return;
                    }
                // One point of damage per MaskDrainSeconds; WearRPC resets drainIn, so the first
                // hit comes a full interval after wearing.
                if ((drainIn -= Time.deltaTime) <= 0f)
                {
                    drainIn = Plugin.MaskDrainSeconds.Value;
                    if (wearer.playerHealth)
                        wearer.playerHealth.HurtOther(1, wearer.transform.position, false);
                }
            }

            // Runs only on the wearer's client, because ChatMessageSend speaks as that player.
            if (wearer.isLocal && !wearer.isDisabled && (mutterIn -= Time.deltaTime) <= 0f)
            {
                mutterIn = NextVoice() * 1.5f;
                wearer.ChatMessageSend(Wearing[Random.Range(0, Wearing.Length)]);
            }
        }
    }


    private static bool Healthy(PlayerAvatar p)
        => p && p.playerHealth && p.playerHealth.health >= Plugin.MaskMinHealth.Value;

    /// <summary>
    /// Spreads the configured interval by ±40%: every 30 gives 18–42 s, and the wearer's mutter
    /// multiplies that by 1.5 to give 27–63 s.
    /// </summary>
    private static float NextVoice()
    {
        float every = Plugin.MaskVoiceEvery.Value;
        return Random.Range(every * 0.6f, every * 1.4f);
    }

   
    private bool Secured
        => (grab.impactDetector && grab.impactDetector.inCart)
           || (grab.roomVolumeCheck && (grab.roomVolumeCheck.inExtractionPoint || grab.roomVolumeCheck.inTruck));

    /// <summary>
    /// Watches only the first entry of playerGrabbing; a new or missing holder restarts the count.
    /// A hold setting of zero or less turns this path off, and reaching the limit resets the timer
    /// even if the holder is not healthy enough to take the mask.
    /// </summary>
    private void HeldTooLong()
    {
        PlayerAvatar holder = grab.playerGrabbing.Count > 0 && grab.playerGrabbing[0]
            ? grab.playerGrabbing[0].playerAvatar : null;

        if (!holder || holder != heldBy)
        {
            heldBy = holder;
            heldFor = 0f;
            return;
        }

        float hold = Plugin.MaskHoldSeconds.Value;
        if (hold <= 0f || (heldFor += Time.deltaTime) < hold) return;

        heldBy = null;
        heldFor = 0f;
        if (!holder.isDisabled && holder.photonView && Healthy(holder))
            Send("WearRPC", holder.photonView.ViewID);
    }

    /// <summary>
    /// Checked at most every 0.25 s on each client. The mask counts as seen when it is within sight
    /// range, in front of the camera and inside the middle 90% of the view, and every
    /// vision-obstructing hit on the line belongs to the mask, the local player or the mask's
    /// rigidbody while it is grabbed; any other hit blocks the sighting.
    /// </summary>
    private void Look()
    {
        if (reportedSeen || (lookTimer -= Time.deltaTime) > 0f) return;
        lookTimer = 0.25f;

        PlayerAvatar mine = PlayerAvatar.instance;
        Camera cam = CameraUtils.Instance ? CameraUtils.Instance.MainCamera : Camera.main;
        if (!mine || mine.isDisabled || !mine.photonView || !cam) return;

        Vector3 target = grab.centerPoint;
        Vector3 eye = cam.transform.position;
        Vector3 to = target - eye;
        if (to.magnitude > Plugin.MaskSightRange.Value) return;

        Vector3 vp = cam.WorldToViewportPoint(target);
        if (vp.z <= 0f || vp.x < 0.05f || vp.x > 0.95f || vp.y < 0.05f || vp.y > 0.95f) return;

        foreach (RaycastHit h in Physics.RaycastAll(eye, to, to.magnitude,
                     SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
            if (!h.transform.IsChildOf(transform) && !h.transform.IsChildOf(mine.transform)
                && !(grab.playerGrabbing.Count > 0 && h.rigidbody && h.rigidbody == grab.rb))
                return;

        reportedSeen = true;
        Send("SeenRPC", mine.photonView.ViewID);
    }

    /// <summary>
    /// Host-only; when the pending delay ends, picks at random among seen players who are still
    /// active and healthy, and if there are none it retries every 2 s until someone qualifies.
    /// </summary>
    private void Choose()
    {
        if (chooseIn < 0f || (chooseIn -= Time.deltaTime) > 0f) return;

        var candidates = new List<PlayerAvatar>();
        foreach (int id in seenBy)
        {
            PlayerAvatar p = SemiFunc.PlayerAvatarGetFromPhotonID(id);
            if (p && !p.isDisabled && p.gameObject.activeInHierarchy && p.photonView && Healthy(p))
                candidates.Add(p);
        }

        if (candidates.Count == 0) { chooseIn = 2f; return; }
        Send("WearRPC", candidates[Random.Range(0, candidates.Count)].photonView.ViewID);
    }

    [PunRPC]
    public void PutOnRPC(int playerViewID, PhotonMessageInfo info = default)
    {
        // Only the host acts, and only on an unworn mask; unlike the hold and choose paths, no
        // health minimum is checked here.
        if (!IsHost || wearer) return;
        PlayerAvatar p = SemiFunc.PlayerAvatarGetFromPhotonID(playerViewID);
        if (!p || p.isDisabled || !p.photonView) return;
        Send("WearRPC", playerViewID);
    }

    [PunRPC]
    public void SeenRPC(int playerViewID, PhotonMessageInfo info = default)
    {
        if (!IsHost || wearer) return;
        // Only a player's first sighting can start the delay, and only when none is pending; the
        // upper bound is raised to at least the minimum, so min 5 and max 3 yield exactly 5.
        if (seenBy.Add(playerViewID) && chooseIn < 0f)
            chooseIn = Random.Range(Plugin.MaskChooseMin.Value, Mathf.Max(Plugin.MaskChooseMin.Value, Plugin.MaskChooseMax.Value));
    }

    /// <summary>
    /// Host-only; records feet and flat facing for the drop point, then keeps the rigidbody
    /// kinematic on the face copy, or 1.2 units above the feet when there is no copy.
    /// </summary>
    private void FixedUpdate()
    {
        if (!wearer || !IsHost || !grab || !grab.rb) return;
        if (wearer.deadSet || wearer.isDisabled) return;

        lastFeet = wearer.transform.position;
        lastFacing = Flat(wearer.transform.forward);

        grab.OverrideKinematic(0.2f);
        Vector3 onto = face ? face.transform.position : wearer.transform.position + Vector3.up * 1.2f;
        grab.rb.MovePosition(onto);
        grab.rb.MoveRotation(Quaternion.LookRotation(lastFacing));
    }

    private void TakeOff()
    {
        if (!wearer) return;
        // Computed before Send because single player runs TakeOffRPC immediately and clears
        // wearer.
        Vector3 drop = lastFeet != Vector3.zero ? lastFeet : wearer.transform.position;
        Send("TakeOffRPC");

        if (!grab || !grab.rb) return;
        grab.OverrideKinematic(0f);
        grab.rb.isKinematic = false;
        // Drops the mask half a unit up and 0.3 ahead of the last feet position, tossed upward and
        // forward.
        grab.Teleport(drop + Vector3.up * 0.5f + lastFacing * 0.3f, Quaternion.LookRotation(lastFacing));
        grab.rb.linearVelocity = Vector3.up * 1.5f + lastFacing;
    }

    /// <summary>
    /// Removes height and normalises, e.g. (3,5,4) becomes (0.6,0,0.8); a near-vertical vector
    /// returns forward.
    /// </summary>
    private static Vector3 Flat(Vector3 v)
    {
        v.y = 0f;
        return v.sqrMagnitude > 1.0e-6f ? v.normalized : Vector3.forward;
    }

    [PunRPC]
    public void WearRPC(int playerViewID, PhotonMessageInfo info = default)
    {
        // In multiplayer, calls that did not come from the master are ignored, and a second wear
        // while one is active is dropped.
        if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)) return;

        PlayerAvatar p = SemiFunc.PlayerAvatarGetFromPhotonID(playerViewID);
        if (!p || wearer) return;

        wearer = p;
        lastFeet = Vector3.zero;
        drainIn = Plugin.MaskDrainSeconds.Value;

        // Colliders go off only on the wearer's client, while every client hides the item's
        // renderers because the face copy replaces them.
        if (p.isLocal)
            foreach (var c in colliders) if (c) c.enabled = false;

        foreach (var r in modelRenderers) if (r) r.enabled = false;

        if (p.isLocal)
        {
            if (PhysGrabber.instance && grab && grab.grabbedLocal)
                PhysGrabber.instance.ReleaseObject(view ? view.ViewID : -1, 0.1f);
            p.ChatMessageSend(Taken[Random.Range(0, Taken.Length)]);
            mutterIn = NextVoice() * 1.5f;
        }

        Plugin.Log.LogInfo($"SCP-035 is on {p.name}'s face.");

        PutOnFace(p);
    }

    [PunRPC]
    public void TakeOffRPC(PhotonMessageInfo info = default)
    {
        if (SemiFunc.IsMultiplayer() && !SemiFunc.MasterOnlyRPC(info)) return;
        if (!wearer) return;

        wearer = null;
        ClearFace();
        // Resets sighting state on every client, so the mask can be seen and chosen again after it
        // comes off.
        seenBy.Clear();
        chooseIn = -1f;
        reportedSeen = false;

        foreach (var c in colliders) if (c) c.enabled = true;
        foreach (var r in modelRenderers) if (r) r.enabled = true;

        if (IsHost && grab) grab.OverrideKinematic(0f);
    }

    private void OnDestroy() { ClearFace(); }

    private void ClearFace()
    {
        if (face) Destroy(face);
        face = null;
        faceRef = null;
    }

    private void PutOnFace(PlayerAvatar p)
    {
        ClearFace();

        PlayerCosmetics pc = p.playerCosmetics;
        Transform head = null;
        var taken = new List<Renderer>();

        // The head bone is the parent of the first of Hat, Snout and Glasses present, and the mask
        // is sized from the BodyArmour and Helmet base meshes.
        if (pc && pc.cosmeticParents != null)
        {
            SemiFunc.CosmeticType[] heads = {
                SemiFunc.CosmeticType.Hat, SemiFunc.CosmeticType.Snout, SemiFunc.CosmeticType.Glasses
            };
            foreach (SemiFunc.CosmeticType ct in heads)
            {
                PlayerCosmetics.CosmeticParent cp = pc.cosmeticParents.Find(x => x.cosmeticType == ct);
                if (cp != null && cp.parent) { head = cp.parent; break; }
            }

            SemiFunc.CosmeticType[] armours = { SemiFunc.CosmeticType.BodyArmour, SemiFunc.CosmeticType.Helmet };
            foreach (SemiFunc.CosmeticType ct in armours)
            {
                PlayerCosmetics.CosmeticParent cp = pc.cosmeticParents.Find(x => x.cosmeticType == ct);
                if (cp?.baseMeshes != null)
                    foreach (Transform t in cp.baseMeshes)
                        if (t) taken.AddRange(t.GetComponentsInChildren<Renderer>(true));
            }
        }

        // Only these renderer types carry a mesh whose bounds can be measured below.
        taken.RemoveAll(r => !(r is MeshRenderer) && !(r is SkinnedMeshRenderer));

        // Without a head no copy is made, and FixedUpdate then holds the mask 1.2 units above the
        // feet.
        if (!head)
        {
            Plugin.Log.LogWarning($"SCP-035: {p.name} has no head attachment point.");
            return;
        }

        Transform rig = p.playerAvatarVisuals ? p.playerAvatarVisuals.transform : p.transform;
        Vector3 f = Flat(rig.forward);

        float low = float.MaxValue, high = float.MinValue, front = float.MinValue;
        Vector3 mean = Vector3.zero;
        int n = 0;
        foreach (Renderer r in taken)
        {
            Mesh shape = r is SkinnedMeshRenderer smr ? smr.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
            if (!shape) continue;
            Bounds b = shape.bounds;
            // Bits of i pick min or max on each axis: i = 5 gives x max, y min and z max, so all 8
            // bound corners are visited.
            for (int i = 0; i < 8; i++)
            {
                Vector3 c = r.transform.TransformPoint(new Vector3(
                    (i % 2 == 0) ? b.min.x : b.max.x,
                    (i / 2 % 2 == 0) ? b.min.y : b.max.y,
                    (i / 4 == 0) ? b.min.z : b.max.z));
                low = Mathf.Min(low, c.y);
                high = Mathf.Max(high, c.y);
                front = Mathf.Max(front, Vector3.Dot(c, f));

                mean += c;
                n++;
            }
        }

        float span;
        Vector3 spot;
        // The centroid is pushed forward to 1 cm past the front-most corner, at mid height:
        // centroid depth 0.1 and front 0.25 move it by 0.16.
        if (n > 0)
        {
            Vector3 centre = mean / n;
            span = high - low;
            spot = centre + f * (front - Vector3.Dot(centre, f) + 0.01f);
            spot.y = (low + high) * 0.5f;
        }
        else
        {
            span = 0.3f;
            spot = head.position + f * 0.15f;
        }
        // Spans outside 0.1–0.8 are taken as bad measurements and replaced by 0.3.
        if (span < 0.1f || span > 0.8f) span = 0.3f;

        face = new GameObject("SCP-035 (worn)");
        face.AddComponent<MeshFilter>().sharedMesh = mesh;
        face.AddComponent<MeshRenderer>().sharedMaterial = material;

        float scale = span * Plugin.MaskFit.Value / MaskHeight;
        face.transform.localScale = Vector3.one * scale;
        face.transform.SetPositionAndRotation(spot, Quaternion.LookRotation(f));
        // Parenting with world position kept lets the copy follow the head without losing the
        // placement just set.
        face.transform.SetParent(head, true);

        faceRef = taken.Count > 0 ? taken[0] : null;
        Show();
    }

    private void LateUpdate()
    {
        if (!wearer) return;
        Show();
    }

    private void Show()
    {
        if (!face) return;

        // With no reference renderer the copy is always shown; otherwise it follows that
        // renderer's enabled and active state, and copies its layer and shadow mode.
        bool show = faceRef ? faceRef.enabled && faceRef.gameObject.activeInHierarchy : true;
        if (face.activeSelf != show) face.SetActive(show);
        if (!show || !faceRef) return;

        face.layer = faceRef.gameObject.layer;
        var mr = face.GetComponent<MeshRenderer>();
        if (mr && mr.shadowCastingMode != faceRef.shadowCastingMode) mr.shadowCastingMode = faceRef.shadowCastingMode;
    }
}
