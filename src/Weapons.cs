/*
 * Turns vanilla weapon prefabs into five custom weapons. Each builder clones a base item into a
 * shop prefab via Build.ShopItem, priced and typed from the base item by BaseInfo. It then swaps
 * the visible mesh for a model built from named parts and refits colliders, icon and muzzle to a
 * Bounds in the item's local frame. Last, it retunes stats, sounds, bullets and effects before
 * Build.Register. Every swapped-in model sits under a "SL "-prefixed object, which InSl uses so
 * MuteRepoFx and TintRepoFx leave it alone. Dress fills the shared Build.ItemMaterial from the
 * first base material it sees.
 */
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace SCPItems;

internal static class Weapons
{
    /// <summary>
    /// Set only at the end of BuildA7 and BuildCom45, so each stays null until its builder has run.
    /// </summary>
    internal static Item A7Item, Com45Item;

    // The base item's prices at the vanilla in-game shop rate, scaled and rounded to thousands
    private static (int min, int max, SemiFunc.itemType type) BaseInfo(string path, float mult, int fallbackMin, int fallbackMax)
    {
        // Unity's overloaded null checks cover both an absent resource and an absent
        // ItemAttributes, so either one reaches the throw below.
        var baseGo = Resources.Load<GameObject>(path);
        var baseItem = baseGo ? baseGo.GetComponent<ItemAttributes>()?.item : null;
        if (!baseItem)
            throw new System.Exception($"Base item \"{path}\" not found. The game may have been updated.");

        // The fallbacks are kept when the base item has no value range or its valueMax is zero.
        var min = fallbackMin;
        var max = fallbackMax;
        var value = baseItem.value;
        if (value && value.valueMax > 0f)
        {
            // Shop dollars are value times 4, then scaled and rounded to the nearest thousand:
            // valueMin 1300 at x1.5 gives 7800, then 7.8, then 8, so 8000. RoundToInt sends exact
            // halves to the even integer.
            min = Mathf.RoundToInt(value.valueMin * 4f * mult / 1000f) * 1000;
            max = Mathf.RoundToInt(value.valueMax * 4f * mult / 1000f) * 1000;
            Plugin.Log.LogInfo($"{path}: vanilla ${value.valueMin * 4f:0}-{value.valueMax * 4f:0}, x{mult} -> ${min}-{max}");
        }

        // Max stops rounding or odd fallbacks from giving a maximum below the minimum.
        return (min, Mathf.Max(min, max), baseItem.itemType);
    }

    // A shop item on the base item's type and prices
    private static GameObject Shop(string prefabName, string label, string desc, string basePath,
        (int min, int max, SemiFunc.itemType type) info)
    {
        // The returned GameObject is the new item's own prefab, which every builder then edits in
        // place.
        return Build.ShopItem(prefabName, label, desc, info.type, info.min, info.max, null, basePath, 1f,
            System.Array.Empty<string>());
    }

    // Swap the base mesh out for the weapon model and return the model's holder
    private static GameObject Dress(
        GameObject root, Transform visuals, string[] parts, Vector3 bottomCentre, out Material? baseMat,
        float scale = 1f)
    {
        baseMat = null;
        // Renderers are disabled, not destroyed, and inactive children are searched too; the first
        // one in hierarchy order supplies baseMat.
        foreach (var mr in visuals.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (!baseMat) baseMat = mr.sharedMaterial;
            mr.enabled = false;
        }

        // The first base material becomes the shared item material
        if (!Build.ItemMaterial) Build.ItemMaterial = baseMat;

        // The "SL " prefix is what InSl looks for, so later FX muting and tinting skip this model.
        var mesh = new GameObject("SL Weapon") { layer = root.layer };
        mesh.transform.SetParent(root.transform, false);
        // Callers treat this point as the bottom centre of the model and build their Bounds upward
        // from it by half the model height.
        mesh.transform.localPosition = bottomCentre;
        Build.Model(mesh.transform, baseMat, parts, centred: false, scale);

        return mesh;
    }

    // The base gun's colliders were modeled for it, not the weapon
    private static void FitBox(GameObject root, Bounds local)
    {
        // Only solid boxes with this name prefix count; triggers are left as they are.
        var boxes = root.GetComponentsInChildren<BoxCollider>(true).Where(
            b => !b.isTrigger && b.name.StartsWith("Semi Box Collider")).ToArray();

        for (var i = 0; i < boxes.Length; i++)
        {
            // The first matching box is reshaped to cover the whole model and every other one is
            // disabled, so one solid box remains.
            if (i > 0)
            {
                boxes[i].enabled = false;
                continue;
            }

            var t = boxes[i].transform;
            // With a unit box at zero offset, the transform alone sets where the collider sits and
            // how big it is.
            boxes[i].center = Vector3.zero;
            boxes[i].size = Vector3.one;
            t.position = root.transform.TransformPoint(local.center);
            t.rotation = root.transform.rotation;
            var ps = t.parent ? t.parent.lossyScale : Vector3.one;
            // Dividing by the parent's world scale makes the world size equal local.size: a parent
            // scale of 2 and a width of 0.3 give a localScale of 0.15.
            t.localScale = new Vector3(local.size.x / ps.x, local.size.y / ps.y, local.size.z / ps.z);
        }
    }

    // The inventory icon, camera framed to the weapon
    private static void Icon(GameObject root, Bounds local)
    {
        Build.FrameIcon(root, local, 0f, 1.15f);
    }

    private static void SetSound(Sound? s, string clip, float volume = -1f)
    {
        // A null Sound is left alone, and the default volume of -1 keeps the existing volume.
        if (s == null) return;
        // The whole clip list becomes this single clip, so no vanilla variants are left to play.
        s.Sounds = new[] { SlAssets.LoadSound(clip) };
        if (volume >= 0f) s.Volume = volume;
    }

    // Stops the base weapon's particles, lines, trails and lights showing - keeps their sounds.
    // Particle, line and trail renderers only, unless allRenderers
    // Returns how many renderers and lights were muted: zero means this name matched nothing
    internal static int MuteRepoFx(Transform root, bool allRenderers = false)
    {
        // Unity's null check also covers destroyed transforms; nothing is counted then.
        if (!root) return 0;

        var n = 0;
        foreach (var r in root.GetComponentsInChildren<Renderer>(true))
        {
            // Renderers under any "SL " object up to root are skipped, so the swapped-in model
            // stays visible.
            if (InSl(r.transform, root)) continue;
            if (!allRenderers && r is not ParticleSystemRenderer and not LineRenderer and not TrailRenderer) continue;
            // forceRenderingOff hides the renderer while its component stays enabled; particle
            // renderers are also disabled outright.
            r.forceRenderingOff = true;
            if (r is ParticleSystemRenderer) r.enabled = false;
            n++;
        }

        foreach (var l in root.GetComponentsInChildren<Light>(true))
        {
            // A culling mask of zero makes the light reach no layer. Lights are not filtered by
            // InSl here, so every light under root is muted and counted.
            l.cullingMask = 0;
            l.shadows = LightShadows.None;
            n++;
        }

        return n;
    }

    private static bool InSl(Transform t, Transform root)
    {
        // Walks from t up through its parents and stops after root, so ancestors above root never
        // count.
        for (; t; t = t.parent)
        {
            if (t.name.StartsWith("SL ")) return true;
            if (t == root) break;
        }

        return false;
    }

    // A muted copy of the muzzle flash replaces the base one
    private static void MuteMuzzleFlash(ItemGun gun, string name)
    {
        if (!gun || !gun.muzzleFlashPrefab) return;
        // The copy lives under a Build holder, and the gun is pointed at it; the base prefab's
        // flash is never muted.
        var flash = Object.Instantiate(gun.muzzleFlashPrefab, Build.Holder(name).transform);
        flash.name = name;
        MuteRepoFx(flash.transform);
        gun.muzzleFlashPrefab = flash;
    }

    // Tints lines, lights and particles
    private static void Tint(Component c, Color color, float intensity = 1f)
    {
        foreach (var lr in c.GetComponentsInChildren<LineRenderer>(true))
        {
            lr.startColor = color;
            lr.endColor = color;
            // The shared material is copied before it is repainted
            if (lr.sharedMaterial)
            {
                // Each LineRenderer gets its own fresh copy, so other users of the original
                // material keep their colour.
                var m = new Material(lr.sharedMaterial);
                foreach (var k in new[] { "_Color", "_TintColor", "_BaseColor" })
                    if (m.HasProperty(k)) m.SetColor(k, color);
                // Emission is scaled for a brighter glow: CloneBullet passes 2, so (1, 0.8, 0.5)
                // becomes (2, 1.6, 1), and alpha is doubled too.
                if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", color * intensity);
                lr.sharedMaterial = m;
            }
        }

        foreach (var l in c.GetComponentsInChildren<Light>(true)) l.color = color;

        foreach (var ps in c.GetComponentsInChildren<ParticleSystem>(true))
        {
            // The main module is a struct view of the system, so assigning through the local still
            // changes the particle system.
            var main = ps.main;
            main.startColor = color;
        }
    }

    // Local bounds of the meshes that are actually visible
    private static Bounds VisualBounds(GameObject root)
    {
        // The flag stops the default Bounds at the origin from being pulled into the result.
        var first = true;
        var b = new Bounds();
        foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
        {
            var mr = mf.GetComponent<MeshRenderer>();
            // Disabled renderers are skipped, so meshes that Dress has hidden never count; that is
            // why BuildCom45 calls this before Dress.
            if (!mr || !mr.enabled || !mf.sharedMesh) continue;
            var bb = mf.sharedMesh.bounds;
            // The three low bits of k pick a sign per axis for the eight corners: k = 5 (binary
            // 101) gives (+1, -1, +1) and k = 2 gives (-1, +1, -1).
            for (var k = 0; k < 8; k++)
            {
                var p = bb.center + Vector3.Scale(bb.extents,
                    new Vector3((k & 1) * 2 - 1, (k & 2) - 1, ((k & 4) >> 1) - 1));
                // Corners go to world space and then into root space, so rotated or scaled
                // children still give an axis-aligned box in the item's frame.
                var world = mf.transform.TransformPoint(p);
                var local = root.transform.InverseTransformPoint(world);
                if (first)
                {
                    b = new Bounds(local, Vector3.zero);
                    first = false;
                }
                else b.Encapsulate(local);
            }
        }

        // With no visible mesh this is a zero-size box at the origin.
        return b;
    }

    // Kept out of the shop
    private static void SecretItem(GameObject go)
    {
        // A shop limit of zero keeps the item from being stocked while it stays registered.
        go.GetComponent<ItemAttributes>().item.maxAmountInShop = 0;
    }

    // Copy of the base bullet: damage scaled, colour set, handed to the gun
    private static GameObject? CloneBullet(ItemGun gun, string name, float damageMult,
        float playerMult, Color tint)
    {
        // Without a base bullet, the gun keeps its vanilla settings and nothing is returned.
        if (!gun.bulletPrefab) return null;
        // The bullet is copied under a Build holder, so the base weapon's bullets keep their
        // damage and colour.
        var bullet = Object.Instantiate(gun.bulletPrefab, Build.Holder(name).transform);
        bullet.name = name;
        var hc = bullet.GetComponentInChildren<HurtCollider>(true);
        if (hc)
        {
            var before = hc.enemyDamage;
            var beforePlayer = hc.playerDamage;
            // Damage is rounded after scaling: 25 at x1.5 gives 37.5, which rounds to 38.
            hc.enemyDamage = Mathf.RoundToInt(hc.enemyDamage * damageMult);
            hc.playerDamage = Mathf.RoundToInt(hc.playerDamage * playerMult);
            Plugin.Log.LogInfo($"{name}: monster damage {before} -> {hc.enemyDamage}, player damage {beforePlayer} -> {hc.playerDamage} (cooldown {hc.playerDamageCooldown:0.##}s)");
        }

        Tint(bullet.transform, tint, 2f);
        // From here on, the gun fires the copy instead of the vanilla bullet.
        gun.bulletPrefab = bullet;
        return bullet;
    }

    internal static void BuildA7()
    {
        var info = BaseInfo("Items/Item Gun Handgun", 1.5f, 20000, 30000);
        var go = Shop("Item A7", "A7",
            "A Chaos Insurgency rifle, somehow out of SCP-914. Fires fast and hits hard.",
            "Items/Item Gun Handgun", info);

        var gun = go.GetComponent<ItemGun>();
        if (!gun) throw new System.Exception("The handgun has no ItemGun. The game may have been updated.");

        string[] parts = { "a7" };
        var bounds = Build.Bounds(parts);

        // Here the model is used at its unscaled size, so these bounds match a Dress call with the
        // default scale of 1.
        Vector3 size = bounds.size, bottom = new Vector3(0f, -0.20f, 0.06f);

        // If the handgun has no "Mesh" child, the whole item is searched and its renderers hidden.
        var visuals = go.transform.Find("Mesh") ?? go.transform;
        Dress(go, visuals, parts, bottom, out _);

        // The box rises from the bottom point: a model 0.3 high gives a centre y of -0.20 + 0.15 =
        // -0.05.
        var visual = new Bounds(bottom + new Vector3(0f, size.y / 2f, 0f), size);
        FitBox(go, visual);

        Icon(go, visual);
        if (gun.gunMuzzle)
            gun.gunMuzzle.localPosition = new Vector3(0f, bottom.y + size.y * 0.80f, bottom.z + size.z / 2f + 0.01f);

        // The cooldown scales by a config value; the other changes are fixed: battery use drops by
        // 40%, spread grows by a flat 1.5, recoil by 30%.
        gun.shootCooldown *= Plugin.A7CooldownMult.Value;
        gun.batteryDrain *= 0.6f;
        gun.gunRandomSpread += 1.5f;
        gun.gunRecoilForce *= 1.3f;
        // The local shot sound and the global copy use the same clip, the global one quieter.
        SetSound(gun.soundShoot, "a7_fire", 0.6f);
        SetSound(gun.soundShootGlobal, "a7_fire", 0.35f);

        CloneBullet(gun, "A7 Bullet", Plugin.A7DamageMult.Value, Plugin.A7PlayerDamageMult.Value,
            new Color(1f, 0.8f, 0.5f));

        // The item is hidden from the shop before it is registered, and its Item is kept in
        // A7Item.
        SecretItem(go);
        Build.Register(go, "A7");
        A7Item = go.GetComponent<ItemAttributes>().item;
    }

    internal static void BuildCom45()
    {
        var info = BaseInfo("Items/Item Gun Shotgun", 1.5f, 30000, 45000);
        var go = Shop("Item COM-45", "COM-45",
            "A three-barrelled pistol, somehow out of SCP-914. Fires like a shotgun.",
            "Items/Item Gun Shotgun", info);

        var gun = go.GetComponent<ItemGun>();
        if (!gun) throw new System.Exception("The shotgun has no ItemGun. The game may have been updated.");

        string[] parts = { "com45" };
        var bounds = Build.Bounds(parts);

        // The 1.3 factor matches the scale passed to Dress, so bounds, collider and icon fit the
        // enlarged model.
        Vector3 size = bounds.size * 1.3f;

        // The shotgun's visual bounds: collider-only parts are left out
        var vb = VisualBounds(go);
        // The model is centred on where the shotgun's visible meshes were, with its bottom half
        // its height below that centre.
        var bottom = new Vector3(vb.center.x, vb.center.y - size.y / 2f, vb.center.z);

        // The item root is passed as visuals, so every MeshRenderer in the shotgun is hidden, not
        // just one mesh child.
        Dress(go, go.transform, parts, bottom, out _, scale: 1.3f);

        var visual = new Bounds(bottom + new Vector3(0f, size.y / 2f, 0f), size);
        FitBox(go, visual);

        Icon(go, visual);
        if (gun.gunMuzzle)
            gun.gunMuzzle.localPosition = new Vector3(0f, bottom.y + size.y * 0.78f, bottom.z + size.z / 2f + 0.01f);

        // Shots come 25% faster with 15% less spread.
        gun.shootCooldown *= 0.75f;
        gun.gunRandomSpread *= 0.85f;
        SetSound(gun.soundShoot, "com45_fire", 0.8f);
        SetSound(gun.soundShootGlobal, "com45_fire", 0.45f);
        // Both shot sounds are pitched down to 0.75 when present.
        if (gun.soundShoot != null) gun.soundShoot.Pitch = 0.75f;
        if (gun.soundShootGlobal != null) gun.soundShootGlobal.Pitch = 0.75f;

        CloneBullet(gun, "COM-45 Pellet", Plugin.Com45DamageMult.Value,
            Plugin.Com45PlayerDamageMult.Value, new Color(0.7f, 0.85f, 1f));

        // The pump sound on equip
        go.AddComponent<GunEquipSound>().clip = "com45_pump";

        SecretItem(go);
        Build.Register(go, "COM-45");
        Com45Item = go.GetComponent<ItemAttributes>().item;
    }

    // The stun baton reworked into a chargeable melee weapon
    internal static void BuildJailbird()
    {
        // The price multiplier comes from the config; the fallbacks apply only when the baton has
        // no value range.
        var info = BaseInfo("Items/Item Melee Stun Baton", Plugin.JailbirdPriceMult.Value, 20000, 28000);
        var go = Shop("Item Jailbird", "Jailbird",
            "A charged melee weapon. Swing it as a stun baton, or press use to charge it: you lunge, and the next hit lands with everything it has.",
            "Items/Item Melee Stun Baton", info);

        // Moves a child into place in the item's local frame
        void Box(string name, Vector3 lp, Vector3 ls)
        {
            // A child that is not found is skipped silently; rotation is reset so the scale
            // follows the item's axes.
            var t = go.transform.Find(name);
            if (!t) return;
            t.localPosition = lp;
            t.localRotation = Quaternion.identity;
            t.localScale = ls;
        }

        if (!go.GetComponent<ItemMelee>())
            throw new System.Exception("The stun baton has no ItemMelee. The game may have been updated.");

        string[] parts = { "jailbird" };
        var bounds = Build.Bounds(parts);

        var size = bounds.size * 1.15f;
        var h = -0.52f;                     // the grip's bottom
        // A model 1.0 high after scaling gives a hurt point of -0.52 + 1.0 - 0.08 = 0.40.
        var hurt = h + size.y - 0.08f;      // the hurt point, 8 cm below the top

        // Replaces the model under both visuals, broken one included
        Material? mat = null;
        // A state that is not found is skipped; the first renderer found supplies the material for
        // both.
        foreach (var state in new[] { "Mesh Healthy", "Mesh Broken" })
        {
            var visual = go.transform.Find(state);
            if (!visual) continue;

            var filter = visual.GetComponent<MeshFilter>();
            var renderer = visual.GetComponent<MeshRenderer>();
            if (renderer && !mat) mat = renderer.sharedMaterial;
            // The vanilla mesh is removed but the renderer stays enabled, and the model is
            // parented under this visual, so it shows and hides with that state.
            if (filter) filter.sharedMesh = null;

            var holder = new GameObject("SL Weapon") { layer = go.layer };
            holder.transform.SetParent(visual, false);
            // Set in world space from the item's frame, so the grip sits at h whatever local
            // offset the visual has.
            holder.transform.position = go.transform.TransformPoint(new Vector3(0f, h, 0f));
            Build.Model(holder.transform, mat, parts, centred: false, scale: 1.15f);

            // The broken variant: darken a copy, never the shared material
            if (state == "Mesh Broken")
                foreach (var r in holder.GetComponentsInChildren<Renderer>())
                {
                    // Every renderer gets its own copy, darkened to 0.45 grey when the shader has
                    // _Color.
                    var m = new Material(r.sharedMaterial);
                    if (m.HasProperty("_Color")) m.color = new Color(0.45f, 0.45f, 0.45f);
                    r.sharedMaterial = m;
                }
        }

        var cube = go.transform.Find("ItemEquipCube");
        if (cube)
        {
            // The equip cube spans the model's full height as a 9 cm square column.
            cube.localPosition = new Vector3(0f, h + size.y / 2f, 0f);
            cube.localScale = new Vector3(0.09f, size.y, 0.09f);
        }

        // The colliders are fitted to the model's shaft, head and tip
        Box("Semi Box Collider (2)", new Vector3(0f, h + size.y * 0.42f, 0f), new Vector3(0.05f, size.y * 0.84f, 0.05f));
        // The head box sits at 72% of the height, 3 cm back; the tip box below is a 16 cm cube on
        // the hurt point.
        Box("Semi Box Collider (3)", new Vector3(0f, h + size.y * 0.72f, -0.03f), new Vector3(0.09f, 0.16f, 0.09f));
        Box("Semi Box Collider (4)", new Vector3(0f, hurt, 0f), new Vector3(0.16f, 0.16f, 0.16f));

        var rot = go.transform.Find("Hurt Collider Rotation");
        var hurtCentre = rot ? rot.Find("Hurt Collider") : null;
        if (hurtCentre)
            hurtCentre.position = go.transform.TransformPoint(new Vector3(
                hurtCentre.position.x - go.transform.position.x, hurt,
                hurtCentre.position.z - go.transform.position.z));

        var swingHurt = hurtCentre ? hurtCentre.GetComponent<HurtCollider>() : null;
        if (swingHurt)
        {
            // Monster damage is scaled by the config, while player damage is set outright. The
            // cooldown is at least 0.25 s: 0.1 becomes 0.25 and 0.5 stays.
            var dm = swingHurt.enemyDamage;
            swingHurt.enemyDamage = Mathf.RoundToInt(swingHurt.enemyDamage * Plugin.JailbirdSwingMult.Value);
            var pDm = swingHurt.playerDamage;
            swingHurt.playerLogic = true;
            swingHurt.playerDamage = Plugin.JailbirdSwingPlayerDamage.Value;
            swingHurt.playerDamageCooldown = Mathf.Max(swingHurt.playerDamageCooldown, 0.25f);
            Plugin.Log.LogInfo($"Jailbird: swing monster damage {dm} -> {swingHurt.enemyDamage}, player damage {pDm} -> {swingHurt.playerDamage}");
        }

        // The swing FX move up to the hurt point
        foreach (var name in new[] { "Swing Point", "Extra Particles", "Particle Swing", "Block Dink",
                     "Particles Ground Hit" })
        {
            // Only the height changes; each effect keeps its x and z, and names not found are
            // skipped.
            var t = go.transform.Find(name);
            if (t) t.localPosition = new Vector3(t.localPosition.x, hurt, t.localPosition.z);
        }

        // The icon frames the same vertical span as the model, from h up by the full scaled
        // height.
        Icon(go, new Bounds(new Vector3(0f, h + size.y / 2f, 0f), size));
        // ItemMelee was checked above, so this lookup finds it.
        SetSound(go.GetComponent<ItemMelee>().soundSwing, "jb_swing", 0.6f);

        // A vanilla ItemToggle already on the prefab is kept as is, its event wiring with it
        var toggle = go.GetComponent<ItemToggle>();
        // A toggle is added only when absent; a null event is replaced with an empty one, and the
        // toggle is left enabled.
        if (!toggle) toggle = go.AddComponent<ItemToggle>();
        toggle.onToggle ??= new UnityEngine.Events.UnityEvent();
        toggle.disabled = false;

        go.AddComponent<Jailbird>();

        // The stun baton's own sounds stay; its lights and particles are re-tinted
        TintRepoFx(go.transform, SlFx.DisruptorBlue);

        // Unlike A7 and COM-45, this item is not passed to SecretItem, so its shop limit stays as
        // built.
        Build.Register(go, "Jailbird");
    }

    // Re-tints a base weapon's particles and lights outside the SL model.
    // The materials are the prefab's, so they are cloned before repainting.
    private static void TintRepoFx(Transform root, Color color)
    {
        // Maps each original material to its one blue clone, so systems sharing a material also
        // share the clone.
        var mats = new Dictionary<Material, Material>();

        foreach (var ps in root.GetComponentsInChildren<ParticleSystem>(true))
        {
            if (InSl(ps.transform, root)) continue;
            var main = ps.main;
            main.startColor = color;

            // The colour over lifetime keeps its alpha but turns white, so the start colour rides the whole life
            var col = ps.colorOverLifetime;
            // The gradient is non-null only in gradient modes; other lifetime colour modes are
            // left untouched.
            if (col.enabled && col.color.gradient is { } g)
            {
                var keys = new Gradient();
                keys.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    g.alphaKeys);
                col.color = keys;
            }

            var pr = ps.GetComponent<ParticleSystemRenderer>();
            if (!pr) continue;
            var shared = pr.sharedMaterials;
            for (var i = 0; i < shared.Length; i++)
            {
                var m = shared[i];
                if (!m) continue;
                if (!mats.TryGetValue(m, out var clone))
                {
                    clone = new Material(m) { name = m.name + " (SL blue)" };
                    // Base colours go white so the particle's start colour carries the tint, emission takes the colour
                    foreach (var k in new[] { "_Color", "_BaseColor" })
                        if (clone.HasProperty(k)) clone.SetColor(k, Color.white);
                    if (clone.HasProperty("_TintColor"))
                        clone.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
                    if (clone.HasProperty("_EmissionColor")) clone.SetColor("_EmissionColor", color);
                    mats[m] = clone;
                }
                shared[i] = clone;
            }

            // sharedMaterials hands back a copy of the array, so the edited array must be assigned
            // back.
            pr.sharedMaterials = shared;
        }

        foreach (var l in root.GetComponentsInChildren<Light>(true))
            if (!InSl(l.transform, root)) l.color = color;
    }

    // Micro H.I.D., built on the photon blaster
    internal static void BuildMicroHid()
    {
        var info = BaseInfo("Items/Item Gun Laser", Plugin.HidPriceMult.Value, 50000, 65000);
        var go = Shop("Item Micro HID", "Micro H.I.D.",
            "A portable high-voltage weapon. It takes a moment to spin up, then pours lightning down a line for as long as the charge lasts.",
            "Items/Item Gun Laser", info);

        var gun = go.GetComponent<ItemGun>();
        var laser = go.GetComponent<ItemGunLaser>();
        if (!gun || !laser) throw new System.Exception("The photon blaster has no ItemGun/ItemGunLaser. The game may have been updated.");

        // All three parts are built together into one model, and their combined bounds size it.
        string[] parts = { "microhid_teslas", "microhid_mecha", "microhid_body" };
        var bounds = Build.Bounds(parts);

        Vector3 size = bounds.size * 1.35f,
            bottom = new Vector3(0f, -0.24f, 0.48f);

        Dress(go, go.transform.Find("Mesh"), parts, bottom, out _, scale: 1.35f);

        var visual = new Bounds(bottom + new Vector3(0f, size.y / 2f, 0f), size);
        FitBox(go, visual);

        Icon(go, visual);
        // One tip point, at 42% of the height and 3 cm past the front face, is shared by the gun
        // muzzle and the laser muzzle.
        var tip = new Vector3(0f, bottom.y + size.y * 0.42f, bottom.z + size.z / 2f + 0.03f);
        if (gun.gunMuzzle) gun.gunMuzzle.localPosition = tip;
        // The laser muzzle is moved only when it is a separate child, so the item root itself is
        // never repositioned.
        if (laser.muzzleTransform && laser.muzzleTransform != go.transform) laser.muzzleTransform.localPosition = tip;

        // The battery display sits above the model
        var battery = go.transform.Find("Item Battery");
        // Centred 8 cm above the model's top, at the bottom point's depth.
        if (battery) battery.localPosition = new Vector3(0f, bottom.y + size.y + 0.08f, bottom.z);

        // Wind-up and beam length come from the config
        gun.buildUpTime = Plugin.HidWindUp.Value;
        gun.shootTime = Plugin.HidBeamSeconds.Value;
        // The range is raised to at least 30, and a longer vanilla range is kept.
        gun.gunRange = Mathf.Max(gun.gunRange, 30f);

        if (laser.semiLaser)
        {
            var hc = laser.semiLaser.GetComponentInChildren<HurtCollider>(true);
            if (hc)
            {
                // A floor of 10 applies before scaling: base 4 at x2 becomes 10, then 20.
                hc.enemyDamage = Mathf.RoundToInt(Mathf.Max(hc.enemyDamage, 10) * Plugin.HidDamageMult.Value);
                hc.playerDamage = Mathf.RoundToInt(Mathf.Max(hc.playerDamage, 10) * Plugin.HidDamageMult.Value);
            }

            // A thicker beam
            laser.semiLaser.beamThickness *= 1.3f;

            // Every renderer under the beam object, except when it is the item root itself
            MuteRepoFx(laser.semiLaser.transform, allRenderers: laser.semiLaser.transform != go.transform);
            SetSound(laser.semiLaser.soundLaserLoop, "hid_fire", 0.7f);
        }

        // The vanilla build-up sound is silenced by volume alone; its component stays.
        if (laser.soundBuildup != null) laser.soundBuildup.Volume = 0f;
        SetSound(laser.soundReload, "hid_winddown", 0.6f);

        // Muting the root hides its particles, lines and trails and mutes every light, then the
        // flash is swapped for a muted copy.
        MuteRepoFx(go.transform);
        MuteMuzzleFlash(gun, "H.I.D. Muzzle Flash");

        // Sound and FX components are added last, after all stats and sounds are set.
        go.AddComponent<MicroHidSounds>();
        go.AddComponent<HidFx>();

        Build.Register(go, "Micro H.I.D.");
    }

    // 3-X Particle Disruptor: a few heavy shots a charge
    internal static void BuildDisruptor()
    {
        var info = BaseInfo("Items/Item Gun Handgun", Plugin.DisruptorPriceMult.Value, 30000, 40000);
        var go = Shop("Item 3-X Particle Disruptor", "3-X Particle Disruptor",
            "An experimental particle weapon. Each shot takes a moment to charge, then hits like a truck. Five shots a charge.",
            "Items/Item Gun Handgun", info);

        var gun = go.GetComponent<ItemGun>();
        if (!gun) throw new System.Exception("The handgun has no ItemGun. The game may have been updated.");

        string[] parts = { "x3_back", "x3_front", "x3_parts" };
        var bounds = Build.Bounds(parts);

        Vector3 size = bounds.size * 1.4f, bottom = new Vector3(0f, -0.13f, 0.15f);

        Dress(go, go.transform.Find("Mesh"), parts, bottom, out _, scale: 1.4f);

        var visual = new Bounds(bottom + new Vector3(0f, size.y / 2f, 0f), size);
        FitBox(go, visual);

        Icon(go, visual);
        if (gun.gunMuzzle)
            gun.gunMuzzle.localPosition = new Vector3(0f, bottom.y + size.y * 0.76f, bottom.z + size.z / 2f + 0.01f);

        // These stats are fixed values, not scaled from the handgun: one pellet, no spread, no
        // misfire, a 1.1 s cooldown and five battery bars.
        gun.numberOfBullets = 1;
        gun.gunRandomSpread = 0f;
        gun.gunRange = 60f;
        gun.shootCooldown = 1.1f;
        gun.batteryDrain = 20f;
        var battery = go.GetComponent<ItemBattery>();
        if (battery) battery.batteryBars = 5;
        gun.batteryDrainFullBar = false;
        gun.gunRecoilForce *= 2.2f;
        gun.cameraShakeMultiplier *= 1.6f;
        gun.misfirePercentageChange = 0f;
        SetSound(gun.soundShoot, "x3_shot", 0.7f);
        SetSound(gun.soundShootGlobal, "x3_shot", 0.4f);
        // The empty click keeps its existing volume.
        SetSound(gun.soundNoAmmoClick, "x3_click");

        if (gun.bulletPrefab)
        {
            // Built here instead of through CloneBullet: damage comes straight from the config,
            // hit forces are scaled, and the bullet is not tinted.
            var bullet = Object.Instantiate(gun.bulletPrefab, Build.Holder("3-X Bullet").transform);
            bullet.name = "3-X Bullet";
            var hc = bullet.GetComponentInChildren<HurtCollider>(true);
            if (hc)
            {
                hc.enemyDamage = Plugin.DisruptorEnemyDamage.Value;
                hc.playerDamage = Plugin.DisruptorPlayerDamage.Value;
                hc.enemyHitForce *= 3f;
                hc.playerTumbleForce *= 2f;
            }

            // Every renderer on the bullet copy is hidden and DisruptorFx is added to it, while
            // the vanilla bullet keeps its look.
            MuteRepoFx(bullet.transform, allRenderers: true);
            bullet.AddComponent<DisruptorFx>();
            gun.bulletPrefab = bullet;
        }

        MuteRepoFx(go.transform);
        MuteMuzzleFlash(gun, "3-X Muzzle Flash");

        go.AddComponent<DisruptorSounds>();

        Build.Register(go, "3-X Particle Disruptor");
    }
}
