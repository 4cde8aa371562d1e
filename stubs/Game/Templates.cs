// Stand-in for the game's template prefabs and preset assets that the plug-in loads by resource path: the shop
// items, the valuables, the prefabs they point at (bullets, flashes, explosions) and the PhysAttribute, Durability
// and PhysAudio presets (written from the plug-in's callers; not the game's code). Every template is an inactive,
// HideAndDontSave hierarchy, so nothing on it runs and clearing the scene spares it; the prefabs items point at
// are active assets, whose copies come out active.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

internal static class Templates
{
    private static readonly Dictionary<string, Object> presets = new();
    private static readonly int physLayer = LayerMask.NameToLayer("PhysGrabObject");
    private static Material particleMat;

    internal static void Build()
    {
        foreach (string n in new[] { "Light", "Light+", "Light++", "Medium", "Medium+", "Medium++", "Medium+++", "Heavy", "Heavy+", "Heavy++" })
            Preset<PhysAttribute>("PhysAttribute " + n);
        foreach (string n in new[] { "Weak+", "Weak++", "Weak+++", "Default", "Strong", "Strong+", "Strong++" })
            Preset<Durability>("Durability " + n);
        foreach (string n in new[] { "Pill bottle", "Flesh Small", "Flesh Medium", "Ceramic Small", "Ceramic Medium", "Ceramic Big",
                     "Glass Small", "Gross Small", "Cardboard", "Metal Hollow Small", "Metal Hollow Big", "Leather Medium", "Computer",
                     "Concrete", "Plastic Medium", "Wood Hollow Medium" })
        {
            PhysAudio a = Preset<PhysAudio>("PhysAudio - " + n);
            a.impactLight = Noise(n + " Impact Light", 0.4f);
            a.impactMedium = Noise(n + " Impact Medium", 0.6f);
            a.impactHeavy = Noise(n + " Impact Heavy", 0.8f);
            a.breakLight = Noise(n + " Break Light", 0.5f);
            a.breakMedium = Noise(n + " Break Medium", 0.7f);
            a.breakHeavy = Noise(n + " Break Heavy", 0.9f);
            a.destroy = Noise(n + " Destroy", 1f);
        }
        particleMat = Mat("Particle Glow", Color.white, "Particles/Standard Unlit");
        particleMat.SetFloat("_DstBlend", 1f);

        HealthPack();
        OrbZeroGravity();
        RubberDuck();
        Publish("Items/", Gun("Item Gun Handgun", 4000f, 5000f, new Vector3(0.06f, 0.16f, 0.24f), true, 1, 2f, 0.25f, 2f, 40, 20, true).gameObject);
        Publish("Items/", Gun("Item Gun Shotgun", 6000f, 7500f, new Vector3(0.08f, 0.18f, 0.7f), false, 6, 8f, 1f, 6f, 25, 10, true).gameObject);
        GunLaser();
        StunBaton();
        BaseballBat();
        GrenadeStun();
        GrenadeShockwave();

        Value small = ValueAsset("Value Small", 1000f, 2000f), medium = ValueAsset("Value Medium", 2500f, 5000f),
            big = ValueAsset("Value Big", 6000f, 10000f);
        var t = ValuableVolume.Type.Small;
        Valuable("02 Small/Valuable Wizard Love Potion", t, small, "Light", "Weak+", "Glass Small", new Vector3(0.12f, 0.22f, 0.12f), false);
        Valuable("02 Small/Valuable Museum Car", t, small, "Light+", "Strong", "Metal Hollow Small", new Vector3(0.12f, 0.1f, 0.25f), true);
        Valuable("02 Small/Valuable Golden Pumpkin Small", t, small, "Light++", "Strong+", "Metal Hollow Small", new Vector3(0.2f, 0.18f, 0.2f), false);
        t = ValuableVolume.Type.Medium;
        Valuable("03 Medium/Valuable Manor Trophy", t, medium, "Medium", "Strong", "Metal Hollow Small", new Vector3(0.25f, 0.45f, 0.2f), false);
        Valuable("03 Medium/Valuable Manor Kettle", t, medium, "Medium", "Default", "Metal Hollow Small", new Vector3(0.3f, 0.3f, 0.25f), true);
        Valuable("03 Medium/Valuable Manor Bottle", t, medium, "Medium+", "Weak++", "Ceramic Medium", new Vector3(0.15f, 0.45f, 0.15f), false);
        Valuable("03 Medium/Valuable Arctic Fan", t, medium, "Medium+", "Default", "Plastic Medium", new Vector3(0.4f, 0.5f, 0.25f), false);
        t = ValuableVolume.Type.Big;
        GameObject tv = Valuable("04 Big/Valuable Manor Television", t, big, "Heavy", "Weak+", "Computer", new Vector3(0.7f, 0.55f, 0.5f), true);
        tv.AddComponent<TVCartoonController>();
        Glow(tv.transform, "Screen Light", new Color(0.6f, 0.8f, 1f), 2f);
        Valuable("04 Big/Valuable Museum Boombox", t, big, "Heavy+", "Strong", "Plastic Medium", new Vector3(0.7f, 0.4f, 0.25f), false);
    }

    // ---------- shop items ----------

    private static void HealthPack()
    {
        var size = new Vector3(0.25f, 0.14f, 0.2f);
        GameObject go = ItemBase("Item Health Pack Small", "Health Pack (Small)", SemiFunc.itemType.healthPack,
            SemiFunc.itemVolume.healthPack, 500f, 750f, size, 0.6f);
        var pack = go.AddComponent<ItemHealthPack>();
        pack.mesh = Part(go.transform, "Mesh", Up(size), size, Mat("Health Pack", new Color(0.85f, 0.15f, 0.15f)));
        Light light = Glow(go.transform, "Prop Light", new Color(1f, 0.3f, 0.3f), 1f);
        pack.propLight = light.gameObject.AddComponent<PropLight>();
        pack.propLight.lightComponent = light;
        pack.propLight.originalIntensity = light.intensity;
        Particles(go.transform, "Heal Particles");
        Publish("Items/", go);
    }

    private static void OrbZeroGravity()
    {
        GameObject go = ItemBase("Item Orb Zero Gravity", "Zero Gravity Orb", SemiFunc.itemType.tool, SemiFunc.itemVolume.small,
            2500f, 3500f, Vector3.zero, 0.4f, box: false);
        go.AddComponent<ItemOrb>();
        go.AddComponent<ItemOrbZeroGravity>();
        Transform top = Child(go.transform, "Top", Vector3.zero);
        Part(top, "Orb Mesh", Vector3.zero, Vector3.one * 0.2f, Mat("Orb", new Color(0.5f, 0.3f, 1f)));
        Part(go.transform, "sphere effect", Vector3.zero, Vector3.one * 0.6f, Mat("Orb Effect", new Color(0.5f, 0.3f, 1f, 0.3f)));
        Child(go.transform, "Sphere Collider", Vector3.zero, Vector3.one * 0.2f).gameObject.AddComponent<SphereCollider>();
        Glow(go.transform, "Orb Light", new Color(0.5f, 0.3f, 1f), 2f);
        Battery(go, new Vector3(0f, 0.25f, 0f), 4, "Battery");
        Publish("Items/", go);
    }

    private static void RubberDuck()
    {
        var size = new Vector3(0.15f, 0.15f, 0.18f);
        GameObject go = ItemBase("Item Rubber Duck", "Rubber Duck", SemiFunc.itemType.gimmick, SemiFunc.itemVolume.small,
            1000f, 1500f, size, 0.3f);
        Part(go.transform, "Mesh", Up(size), size, Mat("Rubber Duck", new Color(1f, 0.85f, 0.1f)));
        Battery(go, new Vector3(0f, 0.3f, 0f), 4, "Item Battery (1)");
        Transform boom = Child(go.transform, "Particle Script Explosion", Vector3.zero);
        boom.gameObject.AddComponent<ParticleScriptExplosion>().explosionPrefab = Explosion("Explosion Small");
        Publish("Items/", go);
    }

    private static ItemGun Gun(string name, float valueMin, float valueMax, Vector3 size, bool meshChild, int bullets, float spread,
        float cooldown, float recoil, int enemyDamage, int playerDamage, bool withBullet)
    {
        GameObject go = ItemBase(name, name.Replace("Item Gun ", ""), SemiFunc.itemType.tool, SemiFunc.itemVolume.medium,
            valueMin, valueMax, size, 1f);
        Box(go.transform, "Semi Box Collider (1)", new Vector3(0f, size.y * 0.25f, -size.z * 0.3f), new Vector3(size.x, size.y * 0.5f, size.z * 0.3f));
        Transform visuals = meshChild ? Child(go.transform, "Mesh", Vector3.zero) : go.transform;
        Material metal = Mat(name + " Metal", new Color(0.25f, 0.25f, 0.28f));
        Part(visuals, "Barrel", new Vector3(0f, size.y * 0.75f, 0f), new Vector3(size.x, size.y * 0.5f, size.z), metal);
        Part(visuals, "Grip", new Vector3(0f, size.y * 0.25f, -size.z * 0.3f), new Vector3(size.x, size.y * 0.5f, size.z * 0.3f), metal);
        Particles(go.transform, "Shoot Particles");
        var gun = go.AddComponent<ItemGun>();
        gun.gunMuzzle = Child(go.transform, "Gun Muzzle", new Vector3(0f, size.y * 0.75f, size.z * 0.5f + 0.01f));
        gun.numberOfBullets = bullets;
        gun.gunRandomSpread = spread;
        gun.shootCooldown = cooldown;
        gun.gunRecoilForce = recoil;
        gun.gunRange = 50f;
        gun.batteryDrain = 25f;
        gun.misfirePercentageChange = 2f;
        gun.soundShoot = Noise(name + " Shot", 0.8f);
        gun.soundShootGlobal = Noise(name + " Shot Global", 0.5f);
        gun.soundNoAmmoClick = Noise(name + " Click", 0.5f);
        gun.muzzleFlashPrefab = Flash(name + " Muzzle Flash");
        if (withBullet) gun.bulletPrefab = Bullet(name + " Bullet", enemyDamage, playerDamage);
        Battery(go, new Vector3(0f, size.y + 0.15f, 0f), 4, "Item Battery");
        return gun;
    }

    private static void GunLaser()
    {
        ItemGun gun = Gun("Item Gun Laser", 8000f, 10000f, new Vector3(0.1f, 0.2f, 0.6f), true, 1, 0f, 0.1f, 1f, 0, 0, false);
        gun.buildUpTime = 0.6f;
        gun.shootTime = 2f;
        gun.batteryDrainFullBar = true;
        var laser = gun.gameObject.AddComponent<ItemGunLaser>();
        laser.muzzleTransform = gun.gunMuzzle;
        laser.soundBuildup = Noise("Laser Build Up", 0.6f);
        laser.soundReload = Noise("Laser Reload", 0.5f);
        Transform beam = Child(gun.gunMuzzle, "Semi Laser", Vector3.zero);
        laser.semiLaser = beam.gameObject.AddComponent<SemiLaser>();
        laser.semiLaser.beamThickness = 0.1f;
        laser.semiLaser.soundLaserLoop = Noise("Laser Loop", 0.7f);
        Line(beam, "Laser Line", new Color(1f, 0.3f, 0.2f));
        Hurt(beam, "Hurt Collider", 30, 15, Vector3.one * 0.2f);
        Glow(beam, "Laser Light", new Color(1f, 0.3f, 0.2f), 2f);
        Publish("Items/", gun.gameObject);
    }

    private static void StunBaton()
    {
        var size = new Vector3(0.07f, 0.7f, 0.07f);
        GameObject go = ItemBase("Item Melee Stun Baton", "Stun Baton", SemiFunc.itemType.melee, SemiFunc.itemVolume.medium,
            3000f, 4000f, size, 0.8f);
        Material mat = Mat("Stun Baton", new Color(0.15f, 0.15f, 0.2f));
        Part(go.transform, "Mesh Healthy", Up(size), size, mat);
        Part(go.transform, "Mesh Broken", Up(size), size, mat).gameObject.SetActive(false);
        Child(go.transform, "ItemEquipCube", Up(size), new Vector3(0.09f, size.y, 0.09f));
        Box(go.transform, "Semi Box Collider (2)", new Vector3(0f, size.y * 0.4f, 0f), new Vector3(0.05f, size.y * 0.8f, 0.05f));
        Box(go.transform, "Semi Box Collider (3)", new Vector3(0f, size.y * 0.75f, 0f), new Vector3(0.09f, 0.15f, 0.09f));
        Box(go.transform, "Semi Box Collider (4)", new Vector3(0f, size.y * 0.95f, 0f), new Vector3(0.12f, 0.12f, 0.12f));
        MeleeParts(go, size.y, 20, 10);
        Particles(go.transform, "Extra Particles", size.y * 0.95f);
        Particles(go.transform, "Particle Swing", size.y * 0.95f);
        Particles(go.transform, "Block Dink", size.y * 0.95f);
        Particles(go.transform, "Particles Ground Hit", size.y * 0.95f);
        Glow(go.transform, "Baton Light", new Color(0.3f, 0.6f, 1f), 1.5f).transform.localPosition = new Vector3(0f, size.y * 0.95f, 0f);
        Battery(go, new Vector3(0f, size.y + 0.15f, 0f), 4, "Item Battery");
        Publish("Items/", go);
    }

    private static void BaseballBat()
    {
        var size = new Vector3(0.07f, 0.85f, 0.07f);
        GameObject go = ItemBase("Item Melee Baseball Bat", "Baseball Bat", SemiFunc.itemType.melee, SemiFunc.itemVolume.medium,
            1500f, 2000f, size, 1f);
        Part(go.transform, "Mesh", Up(size), size, Mat("Baseball Bat", new Color(0.6f, 0.4f, 0.2f)));
        MeleeParts(go, size.y, 30, 15);
        Publish("Items/", go);
    }

    private static void MeleeParts(GameObject go, float height, int enemyDamage, int playerDamage)
    {
        var melee = go.AddComponent<ItemMelee>();
        Transform rotation = Child(go.transform, "Hurt Collider Rotation", Vector3.zero);
        melee.hurtCollider = Hurt(rotation, "Hurt Collider", enemyDamage, playerDamage, Vector3.one * 0.2f);
        melee.hurtCollider.transform.localPosition = new Vector3(0f, height * 0.9f, 0f);
        melee.hurtCollider.playerDamageCooldown = 0.5f;
        melee.hurtCollider.enemyHitForce = 5f;
        melee.hurtCollider.physHitForce = 5f;
        melee.soundSwing = Noise(go.name + " Swing", 0.6f);
        Child(go.transform, "Swing Point", new Vector3(0f, height * 0.9f, 0f));
    }

    private static void GrenadeStun()
    {
        var size = new Vector3(0.1f, 0.14f, 0.1f);
        GameObject go = ItemBase("Item Grenade Stun", "Stun Grenade", SemiFunc.itemType.tool, SemiFunc.itemVolume.small, 1000f, 1500f, size, 0.4f);
        Part(go.transform, "Mesh", Up(size), size, Mat("Stun Grenade", new Color(0.2f, 0.4f, 0.8f)));
        Transform fx = Child(go.transform, "Stun Explosion", Up(size));
        fx.gameObject.SetActive(false);
        Particles(fx, "Stun Particles");
        Glow(fx, "Stun Light", new Color(0.6f, 0.8f, 1f), 4f);
        go.AddComponent<ItemGrenadeStun>().stunExplosion = fx;
        Publish("Items/", go);
    }

    private static void GrenadeShockwave()
    {
        var size = new Vector3(0.1f, 0.14f, 0.1f);
        GameObject go = ItemBase("Item Grenade Shockwave", "Shockwave Grenade", SemiFunc.itemType.tool, SemiFunc.itemVolume.small,
            1000f, 1500f, size, 0.4f);
        Part(go.transform, "Mesh", Up(size), size, Mat("Shockwave Grenade", new Color(0.8f, 0.6f, 0.1f)));
        GameObject wave = Prefab("Shockwave");
        Particles(wave.transform, "Shockwave Particles");
        HurtCollider push = Hurt(wave.transform, "Hurt Collider", 0, 0, Vector3.one * 6f);
        push.enemyHitForce = push.physHitForce = push.playerTumbleForce = 10f;
        wave.AddComponent<Shockwave>();
        go.AddComponent<ItemGrenadeShockwave>().shockwavePrefab = Pointed(wave);
        Publish("Items/", go);
    }

    // An item template: network view, body, grab object, its Item asset, toggle, equip, grab box, shelf volume and icon maker.
    private static GameObject ItemBase(string name, string itemName, SemiFunc.itemType type, SemiFunc.itemVolume volume,
        float valueMin, float valueMax, Vector3 size, float mass, bool box = true)
    {
        GameObject go = Prefab(name);
        go.layer = physLayer;
        go.tag = "Phys Grab Object";
        go.AddComponent<PhotonView>();
        go.AddComponent<Rigidbody>().mass = mass;
        go.AddComponent<PhysGrabObject>();
        go.AddComponent<PhysGrabObjectImpactDetector>();
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = name;
        item.itemName = itemName;
        item.description = itemName + ".";
        item.itemType = type;
        item.itemVolume = volume;
        item.maxAmountInShop = 2;
        item.value = ValueAsset("Value - " + itemName, valueMin, valueMax);
        go.AddComponent<ItemAttributes>().item = item;
        go.AddComponent<ItemToggle>();
        go.AddComponent<ItemEquippable>();
        go.AddComponent<NotValuableObject>();
        if (box) Box(go.transform, "Semi Box Collider", Up(size), size);
        Child(go.transform, "Item Volume", Up(size)).gameObject.AddComponent<ItemVolume>().itemVolume = volume;

        Transform maker = Child(go.transform, "SemiIcon Maker", new Vector3(0f, size.y * 0.5f, -1f));
        var icon = maker.gameObject.AddComponent<SemiIconMaker>();
        icon.renderTexture = new RenderTexture(256, 256) { name = name + " Icon" };
        icon.iconCamera = Child(maker, "Icon Camera", Vector3.zero).gameObject.AddComponent<Camera>();
        icon.iconCamera.fieldOfView = 30f;
        icon.iconCamera.nearClipPlane = 0.01f;
        icon.iconCamera.targetTexture = icon.renderTexture;
        return go;
    }

    private static void Battery(GameObject go, Vector3 at, int bars, string child)
    {
        Transform shown = Child(go.transform, child, at);
        Child(shown, "Battery Graphics", Vector3.zero).gameObject.AddComponent<BatteryVisualLogic>();
        var battery = go.AddComponent<ItemBattery>();
        battery.batteryBars = bars;
        battery.batteryTransform = shown;
        battery.upOffset = at.y;
    }

    // ---------- prefabs the items point at ----------

    private static GameObject Bullet(string name, int enemyDamage, int playerDamage)
    {
        GameObject go = Prefab(name);
        go.AddComponent<ItemGunBullet>();
        Line(go.transform, "Bullet Trail", new Color(1f, 0.9f, 0.6f));
        Particles(go.transform, "Hit Particles");
        HurtCollider hurt = Hurt(go.transform, "Hurt Collider", enemyDamage, playerDamage, Vector3.one * 0.1f);
        hurt.enemyHitForce = hurt.physHitForce = 4f;
        hurt.playerTumbleForce = 3f;
        return Pointed(go);
    }

    private static GameObject Flash(string name)
    {
        GameObject go = Prefab(name);
        Particles(go.transform, "Flash Particles");
        Glow(go.transform, "Flash Light", new Color(1f, 0.8f, 0.5f), 3f);
        return Pointed(go);
    }

    private static GameObject Explosion(string name)
    {
        GameObject go = Prefab(name);
        Particles(go.transform, "Explosion Particles");
        Glow(go.transform, "Explosion Light", new Color(1f, 0.6f, 0.2f), 6f);
        go.AddComponent<ParticlePrefabExplosion>().HurtCollider = Hurt(go.transform, "Hurt Collider", 50, 25, Vector3.one);
        return Pointed(go);
    }

    // ---------- valuables ----------

    private static GameObject Valuable(string path, ValuableVolume.Type volume, Value value, string mass, string durability,
        string sound, Vector3 size, bool boxOnRoot)
    {
        GameObject go = Prefab(path.Substring(path.LastIndexOf('/') + 1));
        go.layer = physLayer;
        go.tag = "Phys Grab Object";
        var valuable = go.AddComponent<ValuableObject>();
        valuable.volumeType = volume;
        valuable.valuePreset = value;
        valuable.physAttributePreset = Preset<PhysAttribute>("PhysAttribute " + mass);
        valuable.durabilityPreset = Preset<Durability>("Durability " + durability);
        valuable.audioPreset = Preset<PhysAudio>("PhysAudio - " + sound);
        go.AddComponent<PhotonView>();
        go.AddComponent<Rigidbody>().mass = 1f + (int)volume;
        go.AddComponent<PhysGrabObject>();
        go.AddComponent<PhysGrabObjectImpactDetector>();
        Child(go.transform, "Room Volume Check", Up(size)).gameObject.AddComponent<RoomVolumeCheck>();
        if (boxOnRoot)
        {
            var box = go.AddComponent<BoxCollider>();
            box.center = Up(size);
            box.size = size;
        }
        else Box(go.transform, "Collider", Up(size), size);
        Part(go.transform, "Mesh", Up(size), size, Mat(go.name, new Color(0.8f, 0.7f, 0.3f)));
        Publish("Valuables/" + path.Substring(0, path.LastIndexOf('/') + 1), go);
        return go;
    }

    // ---------- assets and parts ----------

    private static T Preset<T>(string name) where T : ScriptableObject
    {
        if (presets.TryGetValue(name, out Object found)) return (T)found;
        var asset = ScriptableObject.CreateInstance<T>();
        asset.name = name;
        Resources.Register("Valuables/Presets/" + name, asset);
        presets[name] = asset;
        return asset;
    }

    private static Value ValueAsset(string name, float min, float max)
    {
        var value = ScriptableObject.CreateInstance<Value>();
        value.name = name;
        value.valueMin = min;
        value.valueMax = max;
        return value;
    }

    /// <summary>
    /// Unlike the game's recorded sounds, every clip here is silent: it holds 4410 samples at 44100
    /// Hz, which is 0.1 seconds, and no sample data is ever set, so Unity leaves it all zeros.
    /// </summary>
    private static Sound Noise(string clip, float volume) =>
        new Sound { Sounds = new[] { AudioClip.Create(clip, 4410, 1, 44100, false) }, Volume = volume, PitchRandom = 0.05f };

    private static Material Mat(string name, Color color, string shader = "Standard")
    {
        var m = new Material(Shader.Find(shader)) { name = name };
        m.SetColor("_Color", color);
        m.SetTexture("_MainTex", Texture2D.whiteTexture);
        return m;
    }

    // An inactive root kept out of the scene's clearing; a prefab, registered or pointed at.
    private static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        go.hideFlags = HideFlags.HideAndDontSave;
        return go;
    }

    // A prefab the items point at: an asset, active as the game's is, so its copies come out active.
    private static GameObject Pointed(GameObject go)
    {
        Resources.Keep(go);
        go.SetActive(true);
        return go;
    }

    private static void Publish(string folder, GameObject go) => Resources.Register(folder + go.name, go);

    private static Vector3 Up(Vector3 size) => new Vector3(0f, size.y * 0.5f, 0f);

    private static Transform Child(Transform parent, string name, Vector3 position, Vector3? scale = null)
    {
        var t = new GameObject(name) { layer = parent.gameObject.layer }.transform;
        t.SetParent(parent, false);
        t.localPosition = position;
        t.localScale = scale ?? Vector3.one;
        return t;
    }

    // A box collider whose size rides on its transform's scale, as the grab boxes do.
    private static BoxCollider Box(Transform parent, string name, Vector3 position, Vector3 size) =>
        Child(parent, name, position, size).gameObject.AddComponent<BoxCollider>();

    private static MeshRenderer Part(Transform parent, string name, Vector3 position, Vector3 size, Material mat)
    {
        Transform t = Child(parent, name, position);
        t.gameObject.AddComponent<MeshFilter>().sharedMesh = Cube(name, size);
        var r = t.gameObject.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        return r;
    }

    /// <summary>
    /// Builds a plain box centred on its transform in place of the game's modelled meshes. Bits 0,
    /// 1 and 2 of the index pick the sign of x, y and z, so vertex 5 (binary 101) lands at (+x, -y,
    /// +z) times half the size. The 36 indices make 12 triangles over the 8 shared corners, two for
    /// each of the six faces.
    /// </summary>
    private static Mesh Cube(string name, Vector3 size)
    {
        var mesh = new Mesh { name = name };
        var v = new Vector3[8];
        for (int i = 0; i < 8; i++)
            v[i] = Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
        mesh.vertices = v;
        mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        mesh.RecalculateBounds();
        mesh.RecalculateNormals();
        return mesh;
    }

    private static ParticleSystem Particles(Transform parent, string name, float height = 0f)
    {
        GameObject go = Child(parent, name, new Vector3(0f, height, 0f)).gameObject;
        var ps = go.AddComponent<ParticleSystem>();
        var main = ps.main;
        main.playOnAwake = false;
        main.loop = false;
        main.duration = 0.5f;
        var r = go.GetComponent<ParticleSystemRenderer>();
        if (!r) r = go.AddComponent<ParticleSystemRenderer>();
        r.sharedMaterial = particleMat;
        return ps;
    }

    private static Light Glow(Transform parent, string name, Color color, float range)
    {
        var light = Child(parent, name, Vector3.zero).gameObject.AddComponent<Light>();
        light.color = color;
        light.range = range;
        light.intensity = 1.5f;
        return light;
    }

    private static LineRenderer Line(Transform parent, string name, Color color)
    {
        var line = Child(parent, name, Vector3.zero).gameObject.AddComponent<LineRenderer>();
        line.sharedMaterial = Mat(name, color, "Particles/Standard Unlit");
        line.startColor = line.endColor = color;
        return line;
    }

    private static HurtCollider Hurt(Transform parent, string name, int enemyDamage, int playerDamage, Vector3 size)
    {
        Transform t = Child(parent, name, Vector3.zero);
        var trigger = t.gameObject.AddComponent<BoxCollider>();
        trigger.isTrigger = true;
        trigger.size = size;
        var hurt = t.gameObject.AddComponent<HurtCollider>();
        hurt.enemyDamage = enemyDamage;
        hurt.playerDamage = playerDamage;
        return hurt;
    }
}
