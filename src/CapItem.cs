using REPOLib.Modules;
using Photon.Pun;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SCPItems;

/// <summary>
/// SCP-268, the cap of unnoticedness. Outside a shop, switching it on puts it on the user:
/// their body, flashlight and name are hidden and they are unnoticed, until the time runs
/// out, they talk, they die or the effect is taken from them. Each wearing takes a share
/// of the charge, and taking it off starts a cooldown.
/// </summary>
internal class CapItem : MonoBehaviour
{
    /// <summary>
    /// Every enabled cap, so the host can refuse a second cap to a player who already wears one,
    /// and find that player's cap when their unnoticedness is given away.
    /// </summary>
    internal static readonly List<CapItem> All = [];

    /// <summary>
    /// Shared by every helmet shell that PutOnHead makes.
    /// </summary>
    internal static Material HeadMaterial;

    /// <summary>How loud the wearer has to speak, before the cap is taken off.</summary>
    private const float VoiceLoudness = 0.025f;

    /// <summary>How long the mic has to stay open, before the cap is taken off.</summary>
    private const float VoiceGrace = 0.15f;

    /// <summary>How far the helmet sits below the top of the head.</summary>
    private const float HeadDrop = 0.12f;

    private PhotonView photonView;
    private ItemToggle itemToggle;
    private PhysGrabObject physGrabObject;
    private ItemBattery battery;
    private Renderer[] renderers;
    private Collider[] colliders;

    /// <summary>The player wearing the cap.</summary>
    private PlayerAvatar wearer;
    private GameObject headCap;
    private float wornSeconds;
    private float wornLeft;
    private float cooldownLeft;

    /// <summary>Deadlines kept by the host, in Time.time.</summary>
    private float until;
    private float cooldownUntil;
    private float talkTime;

    private static Texture2D vignette;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        itemToggle = GetComponent<ItemToggle>();
        physGrabObject = GetComponent<PhysGrabObject>();
        battery = GetComponent<ItemBattery>();
        renderers = GetComponentsInChildren<Renderer>(true);
        colliders = GetComponentsInChildren<Collider>(true);
    }

    private void OnEnable()
    {
        All.Add(this);
        // Every cap assigns the same static handler, and GivenAway walks All, so one handler
        // covers every cap.
        Unnoticed.OnGivenAway = GivenAway;
    }

    private void OnDisable()
    {
        All.Remove(this);
        if (wearer)
        {
            // Only the host changes Unnoticed. Every other machine only puts the visuals back.
            if (SemiFunc.IsMasterClientOrSingleplayer()) Unnoticed.Remove(wearer);
            Unhide();
            ShowCap(true);
            ClearHead();
            wearer = null;
        }
    }

    private void Start()
    {
        // The cap does not break.
        var valuable = GetComponent<NotValuableObject>();
        if (valuable) valuable.hasHealth = false;
    }

    private bool IsHost => SemiFunc.IsMasterClientOrSingleplayer();

    /// <summary>The share of a full charge that one wearing costs.</summary>
    /// <remarks>
    /// WearCost treats a setting below 1 as 1. With 4 wears per charge, one wearing costs 25; with
    /// 1 wear it costs the full 100.
    /// </remarks>
    private static float WearCost => 100f / Mathf.Max(1, Plugin.CapWearsPerCharge.Value);

    /// <summary>Is there enough charge in this to wear?</summary>
    private bool Charged => !battery || battery.batteryLife >= WearCost - 0.5f;

    private void Update()
    {
        // This countdown only drives the HUD and the hint on each machine. The host decides the
        // end by `until`.
        if (wearer) wornLeft -= Time.deltaTime;
        if (cooldownLeft > 0f) cooldownLeft -= Time.deltaTime;

        // Explain why the toggle did not seem to work, while looking at it.
        if (!wearer && physGrabObject && physGrabObject.grabbedLocal && ItemInfoUI.instance && !SemiFunc.RunIsShop())
        {
            // Charged accepts up to half a point below the cost, so a fractional cost such as
            // 33.33 still passes after float rounding.
            if (!Charged) ItemInfoUI.instance.ItemInfoText(null, "SCP-268: needs charging");
            else if (cooldownLeft > 0f)
                ItemInfoUI.instance.ItemInfoText(null, $"SCP-268: ready in {Mathf.CeilToInt(cooldownLeft)}s");
        }

        // Everything below runs only on the host.
        if (!IsHost) return;

        // This is called from every enabled cap's Update, so with several caps it runs several
        // times a frame.
        Unnoticed.Tick();

        // The C# reference is still set, but the Unity object behind it is destroyed, so it
        // compares as null.
        if (wearer is not null && !wearer) // the wearer disconnected without taking it off
        {
            Vector3 at = transform.position;
            // A cooldown of 0 means no cooldown after a disconnect.
            if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(TakeOffRPC), RpcTarget.All, 0f);
            else TakeOffRPC(0f);
            // The cap was kinematic while it followed the wearer. It is released before the
            // teleport so physics takes over again.
            physGrabObject.rb.isKinematic = false;
            physGrabObject.Teleport(at, Quaternion.identity);
            return;
        }
        if (wearer) { HostWorn(); return; }

        // The toggle is the input. "Use" enables it.
        if (!itemToggle || !itemToggle.toggleState) return;

        var user = SemiFunc.PlayerAvatarGetFromPhotonID(itemToggle.playerTogglePhotonID);
        // The user is read before the toggle is reset, so the next use counts as a fresh press.
        itemToggle.ToggleItem(false, -1);   // flip it right back

        // In the shop the toggle does nothing.
        if (SemiFunc.RunIsShop() || RunManager.instance.levelIsShop) return;
        // One cap per player.
        if (!user || user.isDisabled || IsWearingAnother(user)) return;

        // On cooldown or out of charge, the cap refuses.
        if (Time.time < cooldownUntil || !Charged) { Reject(user); return; }

        Wear(user);
    }

    private static bool IsWearingAnother(PlayerAvatar p)
    {
        foreach (var cap in All) if (cap.wearer == p) return true;
        return false;
    }

    // ------------------------------------------------------------- wearing side

    private void Wear(PlayerAvatar player)
    {
        float seconds = Plugin.CapSeconds.Value;
        // `until` is the host's deadline. `seconds` is sent to every machine only for the HUD.
        until = Time.time + seconds;

        // Take one wearing's worth of charge; a small remainder is dropped.
        if (battery)
        {
            float left = battery.batteryLife - WearCost;
            // With a cost of 25, a charge of 60 leaves 35, but 30 leaves 5, which is under 12.5,
            // so it drops to 0.
            battery.batteryLife = left < WearCost * 0.5f ? 0f : left;
        }
        talkTime = 0f;
        int playerID = player.photonView.ViewID;
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(WearRPC), RpcTarget.All, playerID, seconds);
        else WearRPC(playerID, seconds);
        Unnoticed.Add(player);
    }

    private void HostWorn()
    {
        // Kinematic, so it rides 0.4 above the wearer without being pushed by physics.
        physGrabObject.rb.isKinematic = true;
        transform.position = wearer.transform.position + Vector3.up * 0.4f;

        bool talking = Plugin.CapBreakOnVoice.Value && wearer.voiceChat
                       && wearer.voiceChat.clipLoudness > VoiceLoudness;
        // Any quiet frame resets the count, so it takes 0.15 s of unbroken speech above 0.025 to
        // end the wearing.
        talkTime = talking ? talkTime + Time.deltaTime : 0f;

        // Talking (for more than a moment, so a coughing fit does not count), dying, the
        // time up, or something else taking the effect - then off it comes.
        if (wearer.isDisabled || Time.time >= until || talkTime >= VoiceGrace || !Unnoticed.Is(wearer)) TakeOff();
    }

    /// <summary>When a player's unnoticedness is given away, any cap they wear comes off.</summary>
    private static void GivenAway(PlayerAvatar player)
    {
        // Iterates over a copy, so the loop holds even if the list changes during TakeOff.
        foreach (var cap in All.ToArray())
            if (cap.wearer == player) cap.TakeOff();
    }

    private void TakeOff()
    {
        // A no-op once someone else has taken it off, so it is safe to call whenever.
        if (!wearer) return;
        // Kept in a local because TakeOffRPC sets wearer to null.
        PlayerAvatar player = wearer;
        Unnoticed.Remove(player);
        float cooldown = Plugin.CapCooldown.Value;
        cooldownUntil = Time.time + cooldown;
        // It drops 0.4 in front of the player and 0.7 up, then is tossed up at 1.5 and forward at
        // 1 m/s.
        Vector3 at = player.transform.position + player.transform.forward * 0.4f + Vector3.up * 0.7f;
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(TakeOffRPC), RpcTarget.All, cooldown);
        else TakeOffRPC(cooldown);
        physGrabObject.rb.isKinematic = false;
        physGrabObject.Teleport(at, Quaternion.Euler(0f, player.transform.eulerAngles.y, 0f));
        physGrabObject.rb.linearVelocity = Vector3.up * 1.5f + player.transform.forward;
    }

    /// <summary>
    /// The cap refuses to be worn: the user lets go of it, it plays its sound, shakes the
    /// camera and hops out of the way.
    /// </summary>
    private void Reject(PlayerAvatar player)
    {
        int playerID = player.photonView.ViewID;
        // The time left is sent so every machine can show the countdown. It is 0 when the cap is
        // only out of charge.
        float cooldown = Mathf.Max(0f, cooldownUntil - Time.time);
        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(RejectRPC), RpcTarget.All, playerID, cooldown);
        else RejectRPC(playerID, cooldown);

        physGrabObject.rb.AddForce(Vector3.up * 1.2f, ForceMode.Impulse);
        physGrabObject.rb.AddTorque(UnityEngine.Random.insideUnitSphere * 0.05f, ForceMode.Impulse);
    }

    [PunRPC]
    private void RejectRPC(int playerViewID, float left, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        cooldownLeft = left;

        var player = SemiFunc.PlayerAvatarGetFromPhotonID(playerViewID);
        // Only the holder's own machine makes them let go.
        if (player && player.isLocal && player.physGrabber)
        {
            if (SemiFunc.IsMultiplayer()) player.physGrabber.OverrideGrabRelease(photonView.ViewID, 0.5f);
            else player.physGrabber.ReleaseObject(photonView.ViewID, 0.5f);
        }
        SlAssets.Play(CapModel.SoundOff, transform.position, null, 0.35f, 8f);
        GameDirector.instance.CameraImpact.ShakeDistance(2f, 1f, 6f, transform.position, 0.1f);
    }

    // ------------------------------------------------------------- on every machine

    [PunRPC]
    private void WearRPC(int playerViewID, float seconds, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info)) return;

        var player = SemiFunc.PlayerAvatarGetFromPhotonID(playerViewID);
        if (!player) return;
        wearer = player;
        // wornSeconds keeps the full length, so the HUD bar can show the share left.
        wornSeconds = wornLeft = seconds;

        // Let go of it.
        if (player.isLocal && player.physGrabber)
        {
            if (SemiFunc.IsMultiplayer()) player.physGrabber.OverrideGrabRelease(photonView.ViewID, 1f);
            else player.physGrabber.ReleaseObject(photonView.ViewID, 1f);
        }

        ShowCap(false);
        Hide(player);
        SlAssets.Play(CapModel.SoundOn, player.transform.position, player.transform,
            player.isLocal ? 0.8f : 1f, 15f);
        GameDirector.instance.CameraImpact.ShakeDistance(3f, 1f, 6f, transform.position, 0.15f);
    }

    [PunRPC]
    private void TakeOffRPC(float cooldown, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        cooldownLeft = cooldown;

        // No sound after a disconnect, because the wearer is already destroyed there.
        if (wearer)
        {
            SlAssets.Play(CapModel.SoundOff, wearer.transform.position, wearer.transform,
                wearer.isLocal ? 0.8f : 1f, 15f);
        }

        // Unhide runs before wearer is cleared, because it restores the flashlight through wearer.
        Unhide();
        wearer = null;
        ShowCap(true);
        ClearHead();
    }

    // ---------------------------------------------------------------- the wearer

    /// <summary>The wearer's renderers this cap switched off, to switch back on when it comes off.</summary>
    private readonly List<Renderer> hidden = [];

    private void Hide(PlayerAvatar player)
    {
        // The flashlight state is read before Unhide and KeepHidden touch it, so Unhide can put
        // back what was there.
        if (player.flashlightController) flashlightWasHidden = player.flashlightController.hideFlashlight;
        Unhide();   // normally there is nothing left over, but if there was, let go of it, properly
        KeepHidden();
    }

    private void KeepHidden()
    {
        // This runs every frame. It only switches off renderers that are still enabled, and
        // records them. A renderer turned back on by something else is recorded again, which does
        // no harm.
        if (!wearer) return;

        if (wearer.playerAvatarVisuals)
            foreach (var renderer in wearer.playerAvatarVisuals.GetComponentsInChildren<Renderer>(true))
                if (renderer && renderer.enabled) { renderer.enabled = false; hidden.Add(renderer); }

        // The flashlight and the name tag go too.
        if (wearer.flashlightController) wearer.flashlightController.hideFlashlight = true;
        var name = wearer.worldSpaceUIPlayerName ? wearer.worldSpaceUIPlayerName.gameObject : null;
        // The name tag is only recorded if this hid it, so one hidden for another reason stays
        // hidden.
        if (name && name.activeSelf) { name.SetActive(false); hiddenName = name; }
    }

    private void Unhide()
    {
        foreach (var renderer in hidden) if (renderer) renderer.enabled = true;
        hidden.Clear();
        if (hiddenName) hiddenName.SetActive(true);
        hiddenName = null;
        // Unless their hand is hidden for some other reason - then the flashlight stays as it is.
        if (wearer && wearer.flashlightController && !CandyEffects.IsHandless(wearer))
            wearer.flashlightController.hideFlashlight = flashlightWasHidden;
    }

    private GameObject hiddenName;
    private bool flashlightWasHidden;

    /// <summary>Hides the wearer again every frame, in case something turned them back on.</summary>
    private void LateUpdate()
    {
        if (wearer) KeepHidden();
    }

    private void ShowCap(bool show)
    {
        // Only the renderer named "SCP-268 Model" is switched.
        foreach (var r in renderers)
            if (r && r.name == CapBuilder.ModelName) r.enabled = show;
        // All colliders go, so the worn cap cannot be grabbed or bumped.
        foreach (var c in colliders) if (c) c.enabled = show;
    }

    // ----------------------------------------------------------- the helmet

    /// <summary>
    /// Puts a copy of the cap's mesh on top of the wearer's head. It is only a shell; the
    /// item itself stays where it is.
    /// </summary>
    private void PutOnHead(PlayerAvatar player)
    {
        ClearHead();
        var avatar = player.playerAvatarVisuals;
        var anchor = avatar ? avatar.attachPointTopHeadMiddle : null;
        if (!anchor) return;

        // It takes the anchor's layer, so the helmet renders like the head it sits on.
        headCap = new GameObject("SCP-268 (worn)") { layer = anchor.gameObject.layer };
        headCap.transform.SetParent(anchor, false);

        // Undoing the head's scaling first gets the helmet's size right whatever the head's
        // scale is.
        float fit = anchor.lossyScale.x > 0.0001f ? 1f / anchor.lossyScale.x : 1f;
        // With a head lossy scale of 0.5, fit is 2, which cancels the parent's scaling.
        Bounds b = CapModel.Mesh.bounds;
        float size = CapBuilder.Scale;
        headCap.transform.localScale = Vector3.one * size * fit;
        // The mesh is centred in x and z, its bottom sits on the anchor, then it drops by
        // HeadDrop. Everything is multiplied by fit, because this is the anchor's scaled space.
        headCap.transform.localPosition = new Vector3(
                    -b.center.x * size,
                    -b.min.y * size - HeadDrop,
                    -b.center.z * size) * fit;
        headCap.transform.localRotation = Quaternion.identity;
        headCap.AddComponent<MeshFilter>().sharedMesh = CapModel.Mesh;
        headCap.AddComponent<MeshRenderer>().sharedMaterial = HeadMaterial;
    }

    private void ClearHead()
    {
        if (headCap) Destroy(headCap);
        headCap = null;
    }

    // ----------------------------------------------------------- the HUD effect

    private void OnGUI()
    {
        if (Build.MenuOpen) return;
        // OnGUI runs once per GUI event. Drawing only on Repaint draws once a frame.
        if (!wearer || !wearer.isLocal || Event.current.type != EventType.Repaint) return;

        // Built once and shared by every cap.
        if (!vignette) vignette = MakeVignette();

        // The 0.01 floor avoids dividing by zero when the time is set to 0.
        float fill = Mathf.Clamp01(wornLeft / Mathf.Max(0.01f, wornSeconds));

        // Pulses in the last three seconds.
        float a = 0.55f;
        // Alpha swings between 0.33 and 0.55. The period of |sin(6t)| is about 0.52 s.
        if (wornLeft < 3f) a *= 0.6f + 0.4f * Mathf.Abs(Mathf.Sin(Time.time * 6f));
        var prev = GUI.color;
        GUI.color = new Color(0.55f, 0.6f, 0.7f, a);
        GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), vignette, ScaleMode.StretchToFill);

        // The time left, as a bar underneath.
        float w = Screen.width * 0.18f * fill;
        // At least 2 px tall. At full time the bar is 18% of the screen width, and it shrinks
        // toward the centre.
        float h = Mathf.Max(2f, Screen.height * 0.004f);
        GUI.color = new Color(0.85f, 0.88f, 0.95f, 0.6f);
        GUI.DrawTexture(new Rect((Screen.width - w) * 0.5f, Screen.height * 0.93f, w, h), Texture2D.whiteTexture);

        GUI.color = prev;
    }

    // ---------------------------------------------------------------- effects

    /// <summary>A soft oval darkening for the edges of the screen.</summary>
    private static Texture2D MakeVignette()
    {
        var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "SCP-268 Vignette" };
        var pixels = new Color32[128 * 128];
        for (int y = 0; y < 128; y++)
        for (int x = 0; x < 128; x++)
        {
            // Pixel centres are mapped to -1..1.
            float dx = (x + 0.5f) / 128f * 2f - 1f, dy = (y + 0.5f) / 128f * 2f - 1f;

            // Clear across the middle, dark in the corners.
            float corner = Mathf.Clamp01((Mathf.Sqrt(dx * dx + dy * dy) / 1.414f - 0.35f) / 0.65f);
            // Dividing by 1.414 makes a corner 1. Anything within 0.35 is clear. At an edge's
            // midpoint the value is (0.707 - 0.35) / 0.65 ≈ 0.55, which SmoothStep turns into ≈
            // 0.57.
            pixels[y * 128 + x] = new Color(1, 1, 1, Mathf.SmoothStep(0f, 1f, corner));
        }
        tex.SetPixels32(pixels);
        tex.Apply();
        return tex;
    }
}
