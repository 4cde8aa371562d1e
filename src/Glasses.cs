using System;
using System.Collections.Generic;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace SCPItems;

// SCP-178: 3D glasses. Put them on (use) and every monster is shown in crimson through the walls,
// through a per-renderer red material that is switched on and off.
internal class Glasses : UseItem
{
    internal const string PrefabName = "Item SCP 178";
    private static Material seeThrough;
    /// <summary>
    /// True only on the wearer's own client; this alone drives marking and the tint.
    /// </summary>
    private bool on;
    private PlayerAvatar wearer;
    private GameObject worn;
    private float nextMark;
    /// <summary>
    /// Host-side time stamps: until is when the glasses come off, readyAt is when they may be worn
    /// again.
    /// </summary>
    private float until;
    private float readyAt;

    protected override string Label => "SCP-178";
    protected override bool Reusable => true;
    protected override float Cooldown => 0.4f; // a bump off the head must not be a second use

    internal static void BuildAndRegister()
    {
        string[] names = { "scp178" };
        GameObject obj = Build.ShopItem(PrefabName, "SCP-178", "3D glasses. Put them on (use) and for a while you can see every monster through the walls.",
            SemiFunc.itemType.tool, Plugin.GlassesPriceMin.Value, Plugin.GlassesPriceMax.Value, names, "Items/Item Health Pack Small", 1.6f);
        BatteryGraft.Add(obj, Build.Bounds(names).size.y * 1.6f, "SCP-178", 0);
        obj.AddComponent<Glasses>();
        Build.Register(obj, "SCP-178");
    }

    private float readyIn;

    // host only: one wearer at a time
    protected override bool HostUse(PlayerAvatar player, out int data)
    {
        data = 0;
        // One wearer at a time. A tumbling player is refused silently, without the knock-out.
        if (wearer || player.isTumbling)
            return false;
        // still cooling down from the last time they were taken off
        if (Time.time < readyAt)
        {
            Reject(player);
            return false;
        }
        until = Time.time + Plugin.GlassesSeconds.Value;
        return true;
    }

    protected override void Update()
    {
        base.Update();
        if (readyIn > 0f)
            readyIn -= Time.deltaTime;
        if (!wearer && readyIn > 0f && physGrabObject && physGrabObject.grabbedLocal && ItemInfoUI.instance)
            ItemInfoUI.instance.ItemInfoText(null, $"SCP-178: ready in {Mathf.CeilToInt(readyIn)}s");
        // the wearer is gone: take the glasses off
        if (IsHost && wearer is not null && !wearer)
            HostTakeOff();
        // the host keeps the item riding along above the wearer until they come off
        if (IsHost && wearer)
        {
            if (physGrabObject && physGrabObject.rb)
            {
                // Kinematic, so physics does not pull the item away from the wearer it follows.
                physGrabObject.rb.isKinematic = true;
                transform.position = wearer.transform.position + Vector3.up * 0.4f;
            }
            // Taken off early if the wearer is disabled.
            if (wearer.isDisabled || Time.time >= until)
                HostTakeOff();
        }
        if (on)
            Mark();
        else if (marked.Count > 0)
            Unmark();
    }

    [PunRPC]
    public void RejectRPC(int playerViewID, float left, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info))
            return;
        readyIn = left;
        PlayerAvatar p = SemiFunc.PlayerAvatarGetFromPhotonID(playerViewID);
        // Only the client whose player is holding the glasses lets go of them.
        if (p && p.isLocal)
            Release(p); // let go of the glasses with the hand that had them
        SlAssets.Play(CapModel.SoundOff, transform.position, volume: 0.35f, maxDistance: 8f);
    }

    // knock the glasses out of the hand and say how long is left
    private void Reject(PlayerAvatar player)
    {
        float left = Mathf.Max(0f, readyAt - Time.time);
        if (SemiFunc.IsMultiplayer())
            photonView.RPC(nameof(RejectRPC), RpcTarget.All, player.photonView.ViewID, left);
        else
            RejectRPC(player.photonView.ViewID, left);
        if (physGrabObject && physGrabObject.rb)
        {
            physGrabObject.rb.AddForce(Vector3.up * 1.2f, ForceMode.Impulse);
            physGrabObject.rb.AddTorque(UnityEngine.Random.insideUnitSphere * 0.05f, ForceMode.Impulse);
        }
    }

    // the glasses drop just ahead of where the wearer stood, falling
    private void HostTakeOff()
    {
        // OffRPC runs synchronously in single player and clears wearer, so the wearer is captured
        // first.
        PlayerAvatar w = wearer; // OffRPC clears it
        readyAt = Time.time + Plugin.GlassesCooldown.Value;
        if (SemiFunc.IsMultiplayer())
            photonView.RPC(nameof(OffRPC), RpcTarget.All, Plugin.GlassesCooldown.Value);
        else
            OffRPC(Plugin.GlassesCooldown.Value);
        if (!physGrabObject || !physGrabObject.rb)
            return;
        physGrabObject.rb.isKinematic = false;
        if (w)
        {
            Vector3 f = w.transform.forward;
            f.y = 0f;
            // Falls back to world forward when the wearer's facing is nearly vertical and has no
            // usable flat direction.
            f = f.sqrMagnitude > 0.01f ? f.normalized : Vector3.forward;
            physGrabObject.Teleport(w.transform.position + f * 0.4f + Vector3.up * 0.7f, Quaternion.LookRotation(f));
            // Drops 0.4 m ahead and 0.7 m up, then moves 1.5 m/s upward plus 1 m/s forward.
            physGrabObject.rb.linearVelocity = Vector3.up * 1.5f + f;
        }
    }

    protected override void OnUsed(PlayerAvatar player, int data, bool gone)
    {
        wearer = player;
        if (player.isLocal)
        {
            // Only the wearer's client turns the effect on; every other client sees a copy of the
            // model on the wearer's head instead.
            Release(player); // you cannot hold glasses on your head
            on = true;
        }
        Show(false);
        if (!player.isLocal)
            PutOn(player);
        SlAssets.Play(CapModel.SoundOn, transform.position, player.transform, player.isLocal ? 0.8f : 1f, 15f);
    }

    [PunRPC]
    public void OffRPC(float cooldown, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info))
            return;
        if (wearer)
            SlAssets.Play(CapModel.SoundOff, wearer.transform.position, wearer.transform, wearer.isLocal ? 0.8f : 1f, 15f);
        wearer = null;
        on = false;
        // Starts every client's ready countdown at the full cooldown.
        readyIn = cooldown;
        Unmark();
        if (worn)
            Destroy(worn);
        Show(true);
    }

    private void Show(bool show)
    {
        Transform model = transform.Find("SL Model");
        if (model)
            foreach (MeshRenderer r in model.GetComponentsInChildren<MeshRenderer>(true))
                r.enabled = show;
        if (!show)
        {
            // no box sitting in the middle of someone's head
            hiddenCols.Clear();
            // Only colliders that were enabled are recorded, so Show(true) re-enables exactly
            // those.
            foreach (Collider c in GetComponentsInChildren<Collider>())
                if (c.enabled)
                {
                    c.enabled = false;
                    hiddenCols.Add(c);
                }
            return;
        }
        foreach (Collider c in hiddenCols)
            if (c)
                c.enabled = true;
        hiddenCols.Clear();
    }

    private readonly List<Collider> hiddenCols = new();

    private void PutOn(PlayerAvatar player)
    {
        if (worn)
            Destroy(worn);
        Transform model = transform.Find("SL Model");
        MeshFilter src = model ? model.GetComponentInChildren<MeshFilter>(true) : null;
        Transform head = player.playerAvatarVisuals ? player.playerAvatarVisuals.attachPointTopHeadMiddle : null;
        if (!src || !head)
            return;
        // Takes the head's layer so the copy renders like the head it sits on.
        worn = new("SCP-178 (worn)") { layer = head.gameObject.layer };
        worn.transform.SetParent(head, false);
        worn.AddComponent<MeshFilter>().sharedMesh = src.sharedMesh;
        worn.AddComponent<MeshRenderer>().sharedMaterial = src.GetComponent<MeshRenderer>().sharedMaterial;
        Seat();
    }

    // across the wearer's face: in front of the view, turned with the body (pitching with the
    // camera would make them drift off the face the moment you look up or down)
    private void Seat()
    {
        if (!worn || !wearer)
            return;
        Vector3 view = wearer.PlayerVisionTarget && wearer.PlayerVisionTarget.VisionTransform ? wearer.PlayerVisionTarget.VisionTransform.position : wearer.transform.position + Vector3.up * 1.4f;
        Transform parent = worn.transform.parent;
        Vector3 f = parent.forward;
        f.y = 0f;
        if (f.sqrMagnitude < 0.01f)
            f = wearer.transform.forward;
        Quaternion rot = Quaternion.LookRotation(f.normalized, Vector3.up);
        worn.transform.rotation = rot;
        // Divides out the parent's world scale so the copy is always 1.6 in world size: a parent
        // at 0.5 gives a local scale of 3.2.
        worn.transform.localScale = Vector3.one * 1.6f / Mathf.Max(0.0001f, parent.lossyScale.x);
        // 0.13 m ahead of the eye point and 0.028 m down along the copy's own up.
        worn.transform.position = view + f.normalized * 0.13f - rot * new Vector3(0f, 0.028f, 0f);
    }

    private void LateUpdate()
    {
        Seat();
        LateUpdateTint();
    }

    private readonly Dictionary<Renderer, Material[]> marked = new();

    private static IEnumerable<Enemy> Enemies()
    {
        EnemyDirector d = EnemyDirector.instance;
        if (!d || d.enemiesSpawned is null)
            yield break;
        foreach (EnemyParent e in d.enemiesSpawned)
            if (e && e.Spawned && e.Enemy)
                yield return e.Enemy;
    }

    // runs on every client with the glasses on: their own view of the monsters is the effect
    private void Mark()
    {
        if (!seeThrough)
        {
            // Shared by all glasses and created once. It stays null if the shader cannot be found,
            // which switches OnGUI to its box fallback.
            Shader col = Shader.Find("Hidden/Internal-Colored");
            if (!col)
                return; // not in the shader cache: no effect rather than a broken one
            seeThrough = new(col) { name = "SCP-178 See-through", color = new(1f, 0.15f, 0.1f, 0.45f) };
            seeThrough.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always); // drawn through walls
            seeThrough.SetInt("_ZWrite", 0);
            seeThrough.SetInt("_Cull", 0);
            seeThrough.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            seeThrough.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
            // Queue 4000 comes after the transparent queue (3000), so the tint is drawn over the
            // scene.
            seeThrough.renderQueue = 4000;
        }
        if (Time.time < nextMark)
            return;
        // Rescans twice a second to pick up monsters that spawn later. Renderers already marked
        // are skipped, so none gets the material twice.
        nextMark = Time.time + 0.5f;
        foreach (Enemy e in Enemies())
        {
            EnemyParent p = e.GetComponentInParent<EnemyParent>();
            foreach (Renderer r in p ? p.GetComponentsInChildren<Renderer>() : e.GetComponentsInChildren<Renderer>())
            {
                if (!r || marked.ContainsKey(r))
                    continue;
                if (r is SkinnedMeshRenderer || r is MeshRenderer)
                    if (r.enabled)
                    {
                        // The original array is kept for Unmark. The extra slot beyond the submesh
                        // count makes Unity draw the last submesh again with the red material.
                        var orig = r.sharedMaterials;
                        marked[r] = orig;
                        var all = new Material[orig.Length + 1];
                        orig.CopyTo(all, 0);
                        all[orig.Length] = seeThrough;
                        r.sharedMaterials = all;
                    }
            }
        }
    }

    private void Unmark()
    {
        // Renderers destroyed since marking are skipped, but they are still dropped from the
        // dictionary.
        foreach (var kv in marked)
            if (kv.Key)
                kv.Key.sharedMaterials = kv.Value;
        marked.Clear();
    }

    private void OnDisable()
    {
        Unmark();
        if (worn)
            Destroy(worn);
        if (hiddenCols.Count > 0)
            Show(true);
        // take the tint off rather than leave the screen red through the menu
        if (tinted)
        {
            tinted = false;
            Anaglyph.Set(false);
        }
    }

    // the effect: the game's view goes red + cyan offset so the monsters in it separate (3D glasses)
    private bool tinted;

    private void LateUpdateTint()
    {
        // Acts only when the state changes, so the images are toggled once per change rather than
        // every frame.
        if (on == tinted)
            return;
        tinted = on;
        Anaglyph.Set(on);
    }

    // the images are made once, over the game's view, which is found by its render texture
    private static class Anaglyph
    {
        private static UnityEngine.UI.RawImage red, cyan;

        internal static void Set(bool show)
        {
            // If Make fails, red stays null and the next Set(true) tries again.
            if (show && !red)
                Make();
            if (red)
                red.enabled = show;
            if (cyan)
                cyan.enabled = show;
        }

        private static void Make()
        {
            RenderTextureMain main = RenderTextureMain.instance;
            if (!main || !main.renderTexture)
                return;
            UnityEngine.UI.RawImage world = null;
            foreach (var r in UnityEngine.Object.FindObjectsByType<UnityEngine.UI.RawImage>(FindObjectsSortMode.None))
                if (r.texture == main.renderTexture && r != main.overlayRawImage)
                {
                    world = r;
                    break;
                }
            if (!world)
            {
                Plugin.Log.LogWarning("SCP-178: couldn't find the game's view to tint.");
                return;
            }
            red = Ghost(world, "SCP-178 Red", new(1f, 0.05f, 0.05f, 0.32f), -1f);
            cyan = Ghost(world, "SCP-178 Cyan", new(0.05f, 0.85f, 1f, 0.32f), 1f);
        }

        private static UnityEngine.UI.RawImage Ghost(UnityEngine.UI.RawImage world, string name, Color color, float side)
        {
            // a copy of the game's image drawn a little off to one side: where something is in one
            // eye's picture it is at a slightly shifted spot in the other's, which is the depth effect
            var o = new GameObject(name, typeof(RectTransform)) { layer = world.gameObject.layer };
            var rt = (RectTransform)o.transform;
            rt.SetParent(world.transform, false);
            // As the first child, each copy is drawn over the world image but under its other
            // children.
            rt.SetSiblingIndex(0);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            // 1.2% of the width: on a 1920 px view that is about 23 px, with red to the left and
            // cyan to the right.
            float off = world.rectTransform.rect.width * 0.012f * side;
            rt.offsetMin = new(off, 0f);
            rt.offsetMax = new(off, 0f);
            var img = o.AddComponent<UnityEngine.UI.RawImage>();
            img.texture = world.texture;
            img.uvRect = world.uvRect;
            img.color = color;
            img.raycastTarget = false;
            // Created hidden; Set decides visibility.
            img.enabled = false;
            return img;
        }
    }

    private void OnGUI()
    {
        if (Build.MenuOpen)
            return;
        if (!on || Event.current.type != EventType.Repaint)
            return;
        // Boxes are only the fallback for when the material could not be made.
        if (seeThrough) // the shader run is drawing the marks, a box on top would double them
            return;
        Camera cam = Camera.main;
        if (!cam)
            return;
        // no shader support: draw boxes on the screen instead
        Color prev = GUI.color;
        GUI.color = new(1f, 0.2f, 0.15f, 0.85f);
        foreach (Enemy e in Enemies())
        {
            Vector3 s = cam.WorldToScreenPoint(e.transform.position + Vector3.up);
            // A point behind the camera has z ≤ 0 and would project mirrored.
            if (s.z <= 0f)
                continue;
            // At 10 m this gives 60 px. Closer than 5 m it caps at 120 px, and beyond 50 m it
            // floors at 12 px.
            float size = Mathf.Clamp(600f / s.z, 12f, 120f); // the further away, the smaller the box
            // GUI y runs top-down while screen y runs bottom-up. The box is 2 × size tall, centred
            // on the point 1 m above the monster's origin.
            var r = new Rect(s.x - size / 2f, Screen.height - s.y - size, size, size * 2f);
            GUI.DrawTexture(new Rect(r.x, r.y, r.width, 2f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.x, r.yMax, r.width, 2f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.x, r.y, 2f, r.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(r.xMax, r.y, 2f, r.height), Texture2D.whiteTexture);
        }
        GUI.color = prev;
    }
}
