/*
 * Adds two items and the effects around them. A shop cup holds a drink index that the host picks:
 * HostFill broadcasts FillRPC, Show tints the liquid, and using the cup runs the drink's host
 * effect, then empties the cup on each client and gives the drinker the local effect. Using the
 * ring hides it, the host pins it to its wearer, and a static map records the wearer so a Harmony
 * prefix on PlayerHealth.Hurt can cut their damage. On the wearer's client, Drowsy builds toward
 * sleep, draws closing eyelids and drives HudBar, a clone of the tumble-wings HUD. When sleep
 * ends, Woke asks the host to take the ring off, and the host broadcasts OffRPC.
 */
using System;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace SCPItems {
    /// <summary>
    /// SCP-294 and its drinks: the machine that names what you tell it, and the cup you take it away in.
    /// The drink is decided once, on the host, and travels in the cup.
    /// </summary>
    internal class Cup294 : UseItem {
        internal const string PrefabName = "Item SCP 294 Cup";
        internal const float CupScale = 1.82f;

        /// <summary>
        /// Child object names passed to Build.ShopItem; Awake finds the liquid renderer by the
        /// second name, "scp294_drink".
        /// </summary>
        internal static readonly string[] Parts = { "scp294_cup", "scp294_drink" };

        /// <summary>
        /// -1 is the only value that marks an empty cup, because FillRPC clamps every fill into
        /// 0..Names.Length-1.
        /// </summary>
        internal bool Empty => drink < 0;

        /// <summary>
        /// Index into Drinks.Names and Drinks.Colours, or -1. It is set only by FillRPC and reset
        /// to -1 by OnUsed.
        /// </summary>
        private int drink = -1;
        /// <summary>
        /// Shared by every cup and loaded once in BuildAndRegister.
        /// </summary>
        private static AudioClip gulp;
        private Renderer liquid;
        /// <summary>
        /// Set once Show has read liquid.material, which gives this renderer its own material
        /// instance; OnDestroy destroys that instance only when this flag is set.
        /// </summary>
        private bool tinted;

        protected override string Label => "SCP-294 cup";
        protected override bool Reusable => true;
        protected override float Cooldown => 1.5f;

        /// <summary>
        /// Loads the shared gulp sound, builds the shop item with the configured price range and
        /// the part names, attaches this component, then registers the item.
        /// </summary>
        internal static void BuildAndRegister() {
            gulp = SlAssets.LoadSound("scp207_use");
            GameObject item = Build.ShopItem(PrefabName, "SCP-294 Cup",
                "A paper cup. Fill it at SCP-294: say what you'd like near the machine, then stand the cup on its tray.",
                SemiFunc.itemType.healthPack, Plugin.CupPriceMin.Value, Plugin.CupPriceMax.Value,
                Parts, "Items/Item Health Pack Small", CupScale);
            item.AddComponent<Cup294>();
            Build.Register(item, "SCP-294 cup");
        }

        protected override void Awake() {
            base.Awake();
            // Inactive children are searched too. If several renderers match, the last one wins;
            // if none match, liquid stays null and Show returns at once.
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) {
                if (r.gameObject.name == "scp294_drink") {
                    liquid = r;
                }
            }
            // drink starts at -1, so this hides the liquid on a fresh cup.
            Show();
        }

        private void Show() {
            if (!liquid) {
                return;
            }
            liquid.enabled = drink >= 0;
            if (drink < 0) {
                return;
            }
            // Reading .material copies the shared material for this renderer only, so tinting one
            // cup leaves the other cups' colours unchanged.
            Material mat = liquid.material;
            tinted = true;
            // Every listed colour property that the shader has is set, so the tint lands on
            // whichever one the shader uses.
            foreach (string prop in new[] { "_BaseColor", "_Color", "_AlbedoColor" }) {
                if (mat.HasProperty(prop)) {
                    mat.SetColor(prop, Drinks.Colours[drink]);
                }
            }
        }

        /// <summary>SCP-294 calls this, on the host, to fill the cup.</summary>
        internal void HostFill(int d) {
            // In multiplayer the RPC also reaches the host itself. Offline, the method is called
            // directly with a default PhotonMessageInfo.
            if (SemiFunc.IsMultiplayer()) {
                photonView.RPC("FillRPC", RpcTarget.All, d);
                return;
            }
            FillRPC(d);
        }

        [PunRPC]
        public void FillRPC(int d, PhotonMessageInfo info = default) {
            // The gate is SemiFunc.MasterOnlyRPC(info): HostFill sends from the host, and offline
            // the default info is passed.
            if (!SemiFunc.MasterOnlyRPC(info)) {
                return;
            }
            // With 10 names, d = -3 becomes 0 and d = 42 becomes 9, so a filled cup never reads as
            // Empty.
            drink = Mathf.Clamp(d, 0, Drinks.Names.Length - 1);
            Show();
        }

        protected override bool HostUse(PlayerAvatar player, out int data) {
            // data is the drink index, or -1 when the cup is empty; OnUsed range-checks it against
            // Drinks.Names.
            data = drink;
            // Returning false with a message stops the use of an empty cup before any effect runs.
            if (drink < 0) {
                Tell(player, "The cup is empty. Fill it at SCP-294.");
                return false;
            }
            Drinks.HostEffect(player, drink);
            return true;
        }

        protected override void OnUsed(PlayerAvatar player, int data, bool gone) {
            // This runs before the data check, so the cup empties on every client that runs
            // OnUsed. Reusable lets it be filled again.
            drink = -1;
            Show();
            SlAssets.Play(gulp, player.transform.position, player.transform, 0.9f, 15f);
            // Only the drinker's own client shows the drink name and applies the local effect. The
            // range check keeps -1 away from the Names index.
            if (!player.isLocal || data < 0 || data >= Drinks.Names.Length) {
                return;
            }
            if (ItemInfoUI.instance) {
                ItemInfoUI.instance.ItemInfoText(null, Drinks.Names[data]);
            }
            Drinks.LocalEffect(data);
        }

        private void OnDestroy() {
            // An untinted cup never made its own material, so its shared material is left alone.
            if (liquid && liquid.sharedMaterial && tinted) {
                Destroy(liquid.sharedMaterial);
            }
        }
    }

    /// <summary>SCP-714.</summary>
    internal class Scp714 : HeldLoot {
        internal static readonly string[] Parts = { "scp714" };

        private static AudioClip on;
        /// <summary>
        /// wearer and isWorn are set by PutOnRPC and cleared by OffRPC on every client; FixedUpdate
        /// reads them only on the host.
        /// </summary>
        private PlayerAvatar wearer;
        private bool isWorn;
        /// <summary>
        /// Shared by all rings, keyed by the player's PhotonView ID. PutOnRPC adds entries; OffRPC
        /// and OnDestroy remove them; Wearing and the Hurt patch read them.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, Scp714> worn = new();

        /// <summary>Everyone: whether this player is wearing a ring.</summary>
        internal static bool Wearing(PlayerAvatar p) {
            // The final "&& r" is Unity's destroyed-object check, so a ring that was destroyed
            // while still in the map counts as not worn.
            return p && p.photonView && worn.TryGetValue(p.photonView.ViewID, out Scp714 r) && r;
        }

        protected override string Hint => Build.UseTag("SCP-714");

        internal static void BuildAndRegister() {
            on = SlAssets.LoadSound("scp268_on");
            GameObject loot = Build.Loot("Valuable SCP-714", Build.SmallLoot, Parts,
                ValuableVolume.Type.Tiny, Plugin.RingValueMin.Value, Plugin.RingValueMax.Value, 1.4f, 2.5f);
            Build.Feel(loot, "Light", "Strong+", "Ceramic Small");
            loot.AddComponent<Scp714>();
            Build.RegisterLoot(loot, Plugin.RingInLevels.Value);
        }

        protected override void HostWork(PlayerAvatar player) {
            // A ring already on someone, or a player who already wears a ring, ends the use here.
            // This keeps one wearer per ring and one ring per player.
            if (wearer || Wearing(player)) {
                return;
            }
            // Anyone else holding it lets go.
            foreach (PhysGrabber grabber in new System.Collections.Generic.List<PhysGrabber>(physGrabObject.playerGrabbing)) {
                if (grabber && grabber.playerAvatar != player) {
                    grabber.OverrideGrabRelease(photonView.ViewID, 1f);
                }
            }
            if (SemiFunc.IsMultiplayer()) {
                // Only the ViewID is sent; each client looks the player up again.
                photonView.RPC("PutOnRPC", RpcTarget.All, player.photonView.ViewID);
            } else {
                PutOnRPC(player.photonView.ViewID);
            }
        }

        [PunRPC]
        public void PutOnRPC(int playerViewID, PhotonMessageInfo info = default) {
            if (!SemiFunc.MasterOnlyRPC(info)) {
                return;
            }
            PlayerAvatar player = SemiFunc.PlayerAvatarGetFromPhotonID(playerViewID);
            // If the player can't be found on this client, nothing changes here.
            if (!player) {
                return;
            }
            wearer = player;
            isWorn = true;
            // The indexer overwrites any earlier entry for this player instead of throwing.
            worn[player.photonView.ViewID] = this;
            // While the ring is worn it is hidden and all its colliders are off.
            SetVisible(false);
            SlAssets.Play(on, player.transform.position, player.transform, 0.6f, 15f);

            // From here on, the code runs only on the wearer's own client.
            if (!player.isLocal) {
                return;
            }
            // The wearer lets go of it too.
            if (player.physGrabber) {
                if (SemiFunc.IsMultiplayer()) {
                    player.physGrabber.OverrideGrabRelease(photonView.ViewID, 1f);
                } else {
                    player.physGrabber.ReleaseObject(photonView.ViewID, 1f);
                }
            }
            // Begin restarts drowsiness at zero for this ring.
            Drowsy.Begin(this);
            if (ItemInfoUI.instance) {
                ItemInfoUI.instance.ItemInfoText(null, "SCP-714: you feel safe. And tired.");
            }
        }

        private void SetVisible(bool v) {
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) {
                // The model only
                if (r.transform.parent && r.transform.parent.name == "SL Model") {
                    r.enabled = v;
                }
            }
            foreach (Collider c in GetComponentsInChildren<Collider>(true)) {
                c.enabled = v;
            }
        }

        /// <summary>
        /// Host only. While the ring is worn, it renews the kinematic and indestructible overrides
        /// on each physics step and pins the ring 0.4 above the wearer.
        /// </summary>
        private void FixedUpdate() {
            if (!isWorn || !HeldLoot.IsHost || !physGrabObject || !physGrabObject.rb) {
                return;
            }
            if (!wearer || wearer.isDisabled || wearer.deadSet) {
                TakeOff();
                return;
            }
            physGrabObject.OverrideKinematic(0.3f);
            physGrabObject.OverrideIndestructible(0.3f);
            Vector3 at = wearer.transform.position + Vector3.up * 0.4f;
            // Both the Rigidbody and the transform are moved, so the physics position and the
            // visible position agree within the step.
            physGrabObject.rb.position = at;
            transform.position = at;
        }

        /// <summary>
        /// Drowsy calls this on the wearer's client when sleep ends. In multiplayer the request
        /// goes to the master only.
        /// </summary>
        internal void Woke() {
            if (SemiFunc.IsMultiplayer()) {
                photonView.RPC("WokeRPC", RpcTarget.MasterClient);
            } else {
                WokeRPC();
            }
        }

        [PunRPC]
        public void WokeRPC(PhotonMessageInfo info = default) {
            // In multiplayer, only the wearer's owner can wake the ring. Offline, the default info
            // skips this check.
            if (SemiFunc.IsMultiplayer() && (!wearer || !wearer.photonView || info.Sender != wearer.photonView.Owner)) {
                return;
            }
            if (HeldLoot.IsHost && wearer) {
                TakeOff();
            }
        }

        private void TakeOff() {
            // The drop point is worked out before OffRPC clears wearer: 0.4 ahead and 0.3 up from
            // the wearer, or where the ring is now if the wearer is gone.
            Vector3 at = wearer ? wearer.transform.position + wearer.transform.forward * 0.4f + Vector3.up * 0.3f
                                : transform.position;
            // Everyone drops it at the same spot.
            if (SemiFunc.IsMultiplayer()) {
                photonView.RPC("OffRPC", RpcTarget.All, at);
            } else {
                OffRPC(at);
            }
            // The kinematic override is set to 0 before the teleport, so the dropped ring is no
            // longer held kinematic by FixedUpdate's override.
            physGrabObject.OverrideKinematic(0f);
            physGrabObject.Teleport(at, Quaternion.identity);
        }

        [PunRPC]
        public void OffRPC(Vector3 at, PhotonMessageInfo info = default) {
            if (!SemiFunc.MasterOnlyRPC(info)) {
                return;
            }
            if (wearer && wearer.photonView) {
                worn.Remove(wearer.photonView.ViewID);
            }
            // Only the wearer's client has Drowsy running for this ring.
            if (wearer && wearer.isLocal) {
                Drowsy.Stop(this);
            }
            wearer = null;
            isWorn = false;
            SetVisible(true);
            // The message shows only to a local player within 4 units of the drop point.
            if (ItemInfoUI.instance && PlayerController.instance
                && Vector3.Distance(PlayerController.instance.transform.position, at) < 4f) {
                ItemInfoUI.instance.ItemInfoText(null, "SCP-714 has slipped off.");
            }
        }

        /// <summary>
        /// Same cleanup as OffRPC, so a destroyed ring leaves no entry in worn and no drowsiness
        /// running.
        /// </summary>
        private void OnDestroy() {
            if (wearer && wearer.photonView) {
                worn.Remove(wearer.photonView.ViewID);
            }
            if (wearer && wearer.isLocal) {
                Drowsy.Stop(this);
            }
        }

        // Damage to a wearer is reduced, but never below 1.
        [HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.Hurt))]
        internal static class HurtPatch {
            [HarmonyPrefix]
            private static void Before(PlayerHealth __instance, ref int damage, bool hurtByHeal) {
                if (hurtByHeal || damage <= 0 || !__instance.playerAvatar || !Wearing(__instance.playerAvatar)) {
                    return;
                }
                damage = Mathf.Max(1, Mathf.CeilToInt(damage * (1f - Plugin.RingDamageReduction.Value)));
            }
        }
    }

    /// <summary>SCP-714 doing to you what it says it does: you feel safe, then you fall asleep.</summary>
    internal class Drowsy : MonoBehaviour {
        /// <summary>
        /// One instance, made by the first Begin and kept across scene loads.
        /// </summary>
        private static Drowsy instance;
        /// <summary>
        /// A 1x1 black texture, made the first time OnGUI needs it.
        /// </summary>
        private static Texture2D black;

        internal static float drowsy;     // 0 awake .. 1 asleep
        /// <summary>
        /// Seconds of sleep left; any value above zero means asleep.
        /// </summary>
        internal static float sleepLeft;

        private Scp714 ring;

        internal static bool Asleep => sleepLeft > 0f;
        internal static bool Active => instance && instance.ring;

        /// <summary>
        /// Each call points the single instance at this ring and starts over from wide awake.
        /// </summary>
        internal static void Begin(Scp714 ring) {
            if (!instance) {
                GameObject go = new GameObject("SCPItems SCP-714");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<Drowsy>();
            }
            instance.ring = ring;
            drowsy = 0f;
            sleepLeft = 0f;
        }

        internal static void Stop(Scp714 ring) {
            // A stop for a ring other than the current one is ignored, so an old ring's OffRPC or
            // OnDestroy can't end drowsiness that a newer ring started. A null or destroyed ring
            // passes the check.
            if (!instance || (ring && instance.ring != ring)) {
                return;
            }
            instance.ring = null;
            drowsy = 0f;
            sleepLeft = 0f;
        }

        private void Update() {
            PlayerController pc = PlayerController.instance;
            PlayerAvatar me = pc ? pc.playerAvatarScript : null;

            // Progress resets only when there is no ring. While the player is disabled or missing,
            // drowsy and sleepLeft stay frozen.
            if (!ring || !pc || !me || me.isDisabled) {
                if (!ring) {
                    drowsy = 0f;
                    sleepLeft = 0f;
                }
                return;
            }
            // The HUD bar is built lazily; this returns at once once the bar exists.
            HudBar.Ensure();
            float dt = Time.deltaTime;

            if (sleepLeft > 0f) {
                sleepLeft -= dt;
                // Off their feet and still, for as long as the sleep lasts.
                pc.OverrideSpeed(0.01f, 0.2f);
                pc.OverrideLookSpeed(0.05f, 0.2f, 0.5f, 0.2f);
                // If the player is no longer tumbling, the tumble is requested again for the rest
                // of the sleep, and never for less than 0.5 s.
                if (me.tumble && !me.isTumbling) {
                    me.tumble.TumbleRequest(true, false);
                    me.tumble.TumbleOverrideTime(Mathf.Max(0.5f, sleepLeft));
                }
                if (sleepLeft <= 0f) {
                    // Offline, Woke runs through to OffRPC and Drowsy.Stop, which nulls ring, so
                    // the ring is kept in r first. In multiplayer the host's OffRPC comes later,
                    // and Stop(r) ends drowsiness here at once.
                    Scp714 r = ring;
                    ring.Woke();
                    drowsy = 0f;
                    sleepLeft = 0f;
                    Stop(r);
                }
                return;
            }

            // With RingDrowsySeconds at 60, drowsy goes from 0 to 1 in 60 s at any frame rate.
            // Settings below 5 are treated as 5.
            drowsy = Mathf.Min(1f, drowsy + dt / Mathf.Max(5f, Plugin.RingDrowsySeconds.Value));
            // With RingSlowAtMost at 0.5 and drowsy at 0.5, the speed factor is 0.75.
            pc.OverrideSpeed(1f - Plugin.RingSlowAtMost.Value * drowsy, 0.2f);

            if (drowsy >= 1f) {
                sleepLeft = Plugin.RingSleepSeconds.Value;
                if (me.tumble) {
                    me.tumble.TumbleRequest(true, false);
                    me.tumble.TumbleOverrideTime(sleepLeft);
                }
                // Drop whatever they're holding.
                if (me.physGrabber && me.physGrabber.grabbedPhysGrabObject) {
                    // The held object is released by its own PhotonView ID.
                    me.physGrabber.ReleaseObject(me.physGrabber.grabbedPhysGrabObject.photonView.ViewID, 0.5f);
                }
                // Gives the HUD bar a spring jolt as the player falls asleep.
                HudBar.Pop();
            }
        }

        /// <summary>
        /// Returns how shut the eyes are, from 0 (open) to 1 (shut).
        /// </summary>
        internal static float Lids() {
            if (Asleep) {
                return 1f;
            }
            // A dip that comes and goes and gets deeper toward the end
            float dip = Mathf.InverseLerp(0.45f, 1f, drowsy);
            // Swings between 0 and 1 about every 7 seconds.
            float wander = 0.5f + 0.5f * Mathf.Sin(Time.time * 0.9f);
            // Below drowsy 0.45 this is 0. At drowsy 1 it swings from 0.55 to 1. At drowsy 0.725
            // the dip is 0.5, so lids swing from 0.1375 to 0.25.
            return Mathf.Clamp01(dip * dip * (0.55f + 0.45f * wander));
        }

        private void OnGUI() {
            if (Build.MenuOpen) {
                return;
            }
            // Drawing only on the Repaint event keeps it to one pass per frame.
            if (!ring || Event.current.type != EventType.Repaint) {
                return;
            }
            float lids = Lids();
            if (lids <= 0.01f) {
                return;
            }
            if (!black) {
                black = new Texture2D(1, 1);
                black.SetPixel(0, 0, Color.black);
                black.Apply();
            }
            Color save = GUI.color;

            if (Asleep) {
                // Nearly black while asleep.
                GUI.color = new Color(1f, 1f, 1f, 0.9f);
                GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), black);
                GUI.color = save;
                return;
            }

            GUI.color = Color.white;
            // Each band covers up to half the screen: at lids 1 both bands meet, and at lids 0.5
            // on a 1080-pixel screen each is 270 pixels tall.
            float bar = Screen.height * 0.5f * lids;
            GUI.DrawTexture(new Rect(0, 0, Screen.width, bar), black);
            GUI.DrawTexture(new Rect(0, Screen.height - bar, Screen.width, bar), black);
            // A soft edge, not a wall
            for (int i = 1; i <= 6; i++) {
                GUI.color = new Color(1f, 1f, 1f, 0.6f - i * 0.09f);
                float h = Screen.height * 0.012f * i;
                GUI.DrawTexture(new Rect(0, bar, Screen.width, h), black);
                GUI.DrawTexture(new Rect(0, Screen.height - bar - h, Screen.width, h), black);
            }

            GUI.color = save;
        }
    }

    /// <summary>
    /// The tumble wings HUD, copied: its bar shows how close sleep is, and its wings are drawn from here instead,
    /// as an eye that closes, and a Z while asleep.
    /// </summary>
    internal class HudBar : SemiUI {
        /// <summary>
        /// The one live bar. failed is set after Make throws and stops any later attempt.
        /// </summary>
        private static HudBar bar;
        private static bool failed;
        /// <summary>
        /// Twelve eye frames and one Z texture, built once and shared.
        /// </summary>
        private static Texture2D[] eyes;
        private static Texture2D zee;

        private UnityEngine.UI.RawImage fill;
        private UnityEngine.UI.RawImage left;
        private UnityEngine.UI.RawImage right;
        private bool wasAsleep;
        /// <summary>
        /// Starts at -1 so the first Update always sets a texture. -2 stands for the Z.
        /// </summary>
        private int frame = -1;

        internal static void Ensure() {
            // Drowsy calls this every frame; it does nothing until the tumble-wings HUD and its
            // bar image exist.
            if (bar || failed) {
                return;
            }
            TumbleWingsUI src = TumbleWingsUI.instance;
            if (!src || !src.imageBar) {
                return;
            }
            try {
                Make(src);
            } catch (Exception e) {
                failed = true;
                Plugin.Log.LogWarning("SCP-714: couldn't build its HUD bar. " + e.Message);
            }
        }

        internal static void Pop() {
            if (bar) {
                bar.SemiUISpringScale(0.5f, 0.2f, 0.1f);
                bar.SemiUISpringShakeY(4f, 3f, 0.25f);
            }
        }

        /// <summary>
        /// Builds the clone from an inactive copy of the original, so the copied TumbleWingsUI
        /// never wakes up. It is destroyed before the clone is switched on.
        /// </summary>
        private static void Make(TumbleWingsUI src) {
            GameObject origin = src.gameObject;
            bool was = origin.activeSelf;
            origin.SetActive(false);
            GameObject go;
            try {
                go = Instantiate(origin, origin.transform.parent);
            } finally {
                // The original's active state is restored even if Instantiate throws.
                origin.SetActive(was);
            }
            go.name = "SCP-714 Bar";

            TumbleWingsUI copy = go.GetComponent<TumbleWingsUI>();
            HudBar mine = go.AddComponent<HudBar>();
            // Copies only the fields declared on SemiUI from the TumbleWingsUI into this HudBar,
            // so the base class starts in the original's state. Fields of subclasses are not
            // copied.
            foreach (System.Reflection.FieldInfo f in typeof(SemiUI).GetFields(
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic
                | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly)) {
                f.SetValue(mine, f.GetValue(copy));
            }
            mine.fill = copy.imageBar;
            mine.left = copy.rectTransformLeftWing
                ? copy.rectTransformLeftWing.GetComponentInChildren<UnityEngine.UI.RawImage>(true) : null;
            mine.right = copy.rectTransformRightWing
                ? copy.rectTransformRightWing.GetComponentInChildren<UnityEngine.UI.RawImage>(true) : null;
            if (copy.rectTransformLeftWing) {
                copy.rectTransformLeftWing.localRotation = Quaternion.identity;
            }
            if (copy.rectTransformRightWing) {
                copy.rectTransformRightWing.localRotation = Quaternion.identity;
            }
            // The copy's TumbleWingsUI is removed at once, before the clone is activated, so only
            // HudBar drives this object.
            DestroyImmediate(copy);

            // Starts where the original is shown, with the same hide offset
            Vector2 hide = src.hidePosition - src.showPosition;
            Transform t = mine.animateTheEntireObject || !mine.textRectTransform ? go.transform : mine.textRectTransform;
            t.localPosition = new Vector3(src.showPosition.x, src.showPosition.y, t.localPosition.z);
            t.localScale = Vector3.one;
            // Then moved so the bar sits a little below the middle of the screen
            Canvas canvas = origin.transform.parent ? origin.transform.parent.GetComponentInParent<Canvas>() : null;
            RectTransform canvasRect = canvas ? canvas.rootCanvas.transform as RectTransform : null;
            if (canvasRect) {
                Transform agent = mine.fill.rectTransform.parent ? mine.fill.rectTransform.parent : mine.fill.rectTransform;
                // Target point: the root canvas's centre, lowered by 20% of its height and turned
                // into world space. Shifting t by the offset puts the fill's parent there.
                Vector3 want = canvasRect.TransformPoint(new Vector3(canvasRect.rect.center.x,
                    canvasRect.rect.center.y - canvasRect.rect.height * 0.2f, 0f));
                Vector3 off = want - agent.position;
                t.position += new Vector3(off.x, off.y, 0f);
            }
            // SemiUI takes its shown position from here. hidePosition gets the original's
            // hide-minus-show difference, not an absolute point.
            mine.showPosition = t.localPosition;
            mine.hidePosition = hide;
            mine.fill.rectTransform.localScale = Vector3.one;

            if (eyes == null) {
                eyes = MakeEyes();
                zee = MakeZ();
            }
            foreach (UnityEngine.UI.RawImage raw in new[] { mine.left, mine.right }) {
                if (raw) {
                    // The last frame is the fully open eye.
                    raw.texture = eyes[eyes.Length - 1];
                    raw.uvRect = new Rect(0, 0, 1, 1);
                }
            }
            // bar is set last, so a throw anywhere above leaves it null and Ensure marks failed.
            go.SetActive(true);
            bar = mine;
        }

        public override void Update() {
            base.Update();

            PlayerAvatar mine = PlayerAvatar.instance;
            // The bar is shown only while Drowsy has a ring and the local player is alive and
            // enabled.
            if (Drowsy.Active && mine && !mine.isDisabled && !mine.deadSet) {
                Show();
            } else {
                Hide();
            }

            bool asleep = Drowsy.Asleep;
            // Awake, the bar is full at drowsy 0 and drains as sleep nears. Asleep, it refills:
            // with RingSleepSeconds at 10 and 4 s left, the level is 0.6.
            float level = asleep ? 1f - Drowsy.sleepLeft / Mathf.Max(1f, Plugin.RingSleepSeconds.Value) : 1f - Drowsy.drowsy;
            if (fill) {
                fill.rectTransform.localScale = new Vector3(Mathf.Clamp01(level), 1f, 1f);
            }
            Color c = asleep ? new Color(0.55f, 0.7f, 1f, 0.85f) : new Color(0.9f, 1f, 0.92f, 0.75f);
            if (fill) {
                fill.color = c;
            }

            // lids 0 gives frame 11 (open), lids 1 gives frame 0 (closed), and lids 0.5 gives
            // round(5.5) = 6. Asleep, the value is -2, the Z.
            int f = asleep ? -2 : Mathf.Clamp(Mathf.RoundToInt((1f - Drowsy.Lids()) * (eyes.Length - 1)), 0, eyes.Length - 1);
            if (f == -2 && left) {
                // The Z bobs up and down while asleep
                float drop = Mathf.Sin(Time.time * 2f) * 3f;
                left.rectTransform.localPosition = new Vector3(
                    left.rectTransform.localPosition.x, drop, 0f);
            }
            foreach (UnityEngine.UI.RawImage raw in new[] { left, right }) {
                if (raw) {
                    raw.color = c;
                    // The texture changes only when the frame changes; the colour is set every
                    // time.
                    if (f != frame) {
                        raw.texture = f == -2 ? zee : eyes[f];
                    }
                }
            }
            frame = f;
            // On waking, the left image returns to y = 0 after bobbing.
            if (asleep != wasAsleep && !asleep && left) {
                left.rectTransform.localPosition = new Vector3(
                    left.rectTransform.localPosition.x, 0f, 0f);
            }
            wasAsleep = asleep;
        }

        public override void OnDestroy() {
            base.OnDestroy();
            // Clearing the static lets Ensure build a new bar after this one is destroyed.
            if (bar == this) {
                bar = null;
            }
        }

        // One painting for all of them: a curve along the middle and a curve along the bottom,
        // which between them make an eye that goes from closed to open
        private static Texture2D[] MakeEyes() {
            // Frame k opens to k/11, from a closed slit at 0 to a fully open eye at 11. At column
            // 7, lower is 6; when fully open, upper is round(13.67) = 14.
            Texture2D[] f = new Texture2D[12];
            Color clear = new Color(1, 1, 1, 0f);
            for (int k = 0; k < 12; k++) {
                float open = k / 11f;
                Texture2D t = new Texture2D(16, 16, TextureFormat.RGBA32, false);
                t.filterMode = FilterMode.Point;
                t.wrapMode = TextureWrapMode.Clamp;
                Color[] px = new Color[16 * 16];
                for (int i = 0; i < px.Length; i++) {
                    px[i] = clear;
                }
                float mid = 7.5f;
                for (int x = 0; x < 16; x++) {
                    // Where along the eye this column is, 0..1
                    float u = (x + 0.5f) / 16f;
                    // Rises most in the middle as it opens
                    float lift = open * 5.5f * Mathf.Sin(u * Mathf.PI);
                    int upper = Mathf.RoundToInt(mid - 1.5f * Mathf.Sin(u * Mathf.PI) + lift * 1.4f);
                    int lower = Mathf.RoundToInt(mid - 1.5f * Mathf.Sin(u * Mathf.PI));
                    // Only pixels from the lower curve up to the upper curve are drawn. Closed
                    // frames give a one-pixel line.
                    for (int y = lower; y <= Mathf.Max(upper, lower); y++) {
                        bool edge = y == upper || y == lower || x == 0 || x == 15;
                        // A filled in pupil
                        float dx = x - 7.5f, dy = y - mid;
                        // The pupil is the disc of radius 2.6 around (7.5, 7.5). It appears only
                        // once open goes past 0.15, that is, from frame 2.
                        bool pupil = open > 0.15f && dx * dx + dy * dy <= 6.76f && y <= upper;
                        if (edge || pupil) {
                            // SetPixels starts from the bottom row, so a larger y is higher on
                            // screen.
                            px[y * 16 + x] = Color.white;
                        }
                    }
                }
                t.SetPixels(px);
                t.Apply();
                f[k] = t;
            }
            return f;
        }

        private static Texture2D MakeZ() {
            Texture2D t = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Point;
            t.wrapMode = TextureWrapMode.Clamp;
            Color[] px = new Color[16 * 16];
            // Draws a Z of size s: bottom row y0, top row y0+s-1, and the diagonal from (x0, y0)
            // to (x0+s-1, y0+s-1).
            void Z(int x0, int y0, int s) {
                for (int k = 0; k < s; k++) {
                    px[(y0 + s - 1) * 16 + x0 + k] = Color.white;
                    px[y0 * 16 + x0 + k] = Color.white;
                    px[(y0 + k) * 16 + (x0 + k)] = Color.white;
                }
            }
            Color clear = new Color(1, 1, 1, 0);
            for (int i = 0; i < px.Length; i++) {
                px[i] = clear;
            }
            Z(2, 2, 7);
            // A larger Z at the lower left and a smaller one up and to the right.
            Z(10, 9, 4);
            t.SetPixels(px);
            t.Apply();
            return t;
        }
    }
}
