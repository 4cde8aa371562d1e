// Stand-in for the game's level: LevelGenerator, LevelPoint, RoomVolume and RoomVolumeCheck
// (written from the plug-in's callers; not the game's code). LevelGenerator.Generate is the host's level.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;

    public bool Generated;
    public List<LevelPoint> LevelPathPoints = new();

    private void Awake() => Instance = this;

    // Host/test hook: a hall of five 10 m rooms along +x (truck, start room, two rooms, extraction) with a floor,
    // outer walls, a light and two path points per room, each 2.5 m from a side wall; the directors, managers and
    // HUD the game keeps; players standing in the truck (the first one local) until there are that many. Replaces
    // the previous level.
    public static LevelGenerator Generate(int players = 1)
    {
        if (Instance) DestroyImmediate(Instance.gameObject);
        Single(GameDirector.instance, "Game Director");
        Single(EnemyDirector.instance, "Enemy Director");
        Single(RoundDirector.instance, "Round Director");
        Single(StatsManager.instance, "Stats Manager");
        Single(LightManager.instance, "Light Manager");
        Single(ItemInfoUI.instance, "Item Info UI");
        Single(ItemManager.instance, "Item Manager");
        if (!TumbleWingsUI.instance) Hud();
        Monsters(EnemyDirector.instance);
        RunManager run = Single(RunManager.instance, "Run Manager");
        run.levelIsLevel = true;
        run.levelIsShop = false;

        var gen = new GameObject("Level Generator").AddComponent<LevelGenerator>();
        Transform level = gen.transform;
        // The hall's floor is walkable.
        NavMesh.Areas.Clear();
        NavMesh.Areas.Add(new Bounds(new Vector3(20f, 1.5f, 0f), new Vector3(50f, 3f, 10f)));
        Box(level, "Floor", new Vector3(20f, -0.5f, 0f), new Vector3(50f, 1f, 10f));
        Box(level, "Wall North", new Vector3(20f, 1.5f, 5.25f), new Vector3(50f, 3f, 0.5f));
        Box(level, "Wall South", new Vector3(20f, 1.5f, -5.25f), new Vector3(50f, 3f, 0.5f));
        Box(level, "Wall West", new Vector3(-5.25f, 1.5f, 0f), new Vector3(0.5f, 3f, 10f));
        Box(level, "Wall East", new Vector3(45.25f, 1.5f, 0f), new Vector3(0.5f, 3f, 10f));
        for (int i = 0; i < 5; i++)
        {
            var room = Box(level, "Room " + i, new Vector3(i * 10f, 1.5f, 0f), new Vector3(10f, 3f, 10f)).gameObject.AddComponent<RoomVolume>();
            room.gameObject.layer = LayerMask.NameToLayer("Ignore Raycast");
            room.GetComponent<BoxCollider>().isTrigger = true;
            room.Truck = i == 0;
            room.Extraction = i == 4;
            foreach (float dx in new[] { -2.5f, 2.5f })
            {
                var point = PlayerAvatar.Child(room.transform, "Level Point", new Vector3(dx, -1.5f, -dx)).gameObject.AddComponent<LevelPoint>();
                point.Room = room;
                point.Truck = room.Truck;
                point.inStartRoom = i == 1;
                gen.LevelPathPoints.Add(point);
            }
            var light = PlayerAvatar.Child(room.transform, "Prop Light", Vector3.up * 1.4f).gameObject;
            light.AddComponent<Light>();
            light.AddComponent<PropLight>().levelLight = true;
            if (room.Extraction)
                RoundDirector.instance.extractionPointList.Add(PlayerAvatar.Part<ExtractionPoint>(room.gameObject, "Extraction Point").gameObject);
        }
        for (int n = GameDirector.instance.PlayerList.Count; n < players; n++)
            PlayerAvatar.Create("Player" + (n + 1), new Vector3(0f, 0f, -2f + n), n == 0);
        gen.Generated = true;
        return gen;
    }

    private static readonly EnemySetup[] monsters = new EnemySetup[3];

    // The monsters the director may spawn: one plain setup a tier where the level has none. Each spawns one
    // EnemyParent with an Enemy below it and its parts (health, vision, stun, investigate, nav agent, body).
    private static void Monsters(EnemyDirector director)
    {
        var tiers = new[] { director.enemiesDifficulty1, director.enemiesDifficulty2, director.enemiesDifficulty3 };
        for (int tier = 0; tier < 3; tier++)
        {
            if (tiers[tier].Count > 0) continue;
            if (!monsters[tier])
            {
                var root = new GameObject("Enemy - Plain " + (tier + 1));
                root.SetActive(false);
                root.hideFlags = HideFlags.HideAndDontSave;
                root.AddComponent<PhotonView>();
                var parent = root.AddComponent<EnemyParent>();
                parent.enemyName = "Plain " + (tier + 1);
                parent.difficulty = (EnemyParent.Difficulty)tier;
                GameObject body = PlayerAvatar.Child(root.transform, "Enemy", Vector3.zero).gameObject;
                body.layer = LayerMask.NameToLayer("Enemy");
                parent.Enemy = body.AddComponent<Enemy>();
                parent.Enemy.EnemyParent = parent;
                parent.Enemy.CenterTransform = PlayerAvatar.Child(body.transform, "Center", Vector3.up);
                var capsule = body.AddComponent<CapsuleCollider>();
                capsule.center = Vector3.up;
                capsule.height = 2f;
                capsule.radius = 0.4f;
                body.AddComponent<Rigidbody>();
                body.AddComponent<EnemyRigidbody>();
                body.AddComponent<NavMeshAgent>();
                body.AddComponent<EnemyNavMeshAgent>();
                body.AddComponent<EnemyHealth>().health = 100 * (tier + 1);
                body.AddComponent<EnemyVision>();
                body.AddComponent<EnemyStateStunned>();
                body.AddComponent<EnemyStateInvestigate>();
                body.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Monster" };
                monsters[tier] = ScriptableObject.CreateInstance<EnemySetup>();
                monsters[tier].name = "Enemy - Plain " + (tier + 1);
                monsters[tier].spawnObjects.Add(root);
            }
            tiers[tier].Add(monsters[tier]);
        }
    }

    // The HUD canvas: the world view showing the main render texture, the grab hint and the tumble wings bar.
    private static void Hud()
    {
        var canvas = new GameObject("HUD Canvas", typeof(RectTransform)).AddComponent<Canvas>();
        ((RectTransform)canvas.transform).sizeDelta = new Vector2(1920f, 1080f);
        var view = Ui<RenderTextureMain>(canvas.transform, "Render Texture Main");
        view.renderTexture = new RenderTexture(1920, 1080);
        Ui<RawImage>(view.transform, "World View").texture = view.renderTexture;
        Ui<Aim>(canvas.transform, "Aim");
        var wings = Ui<TumbleWingsUI>(canvas.transform, "Tumble Wings UI");
        wings.imageBar = Ui<RawImage>(wings.transform, "Bar");
        wings.rectTransformLeftWing = Ui<RawImage>(wings.transform, "Wing Left").rectTransform;
        wings.rectTransformRightWing = Ui<RawImage>(wings.transform, "Wing Right").rectTransform;
    }

    private static T Ui<T>(Transform parent, string name) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go.AddComponent<T>();
    }

    private static T Single<T>(T existing, string name) where T : Component => existing ? existing : new GameObject(name).AddComponent<T>();

    private static Transform Box(Transform parent, string name, Vector3 position, Vector3 size)
    {
        Transform t = PlayerAvatar.Child(parent, name, position);
        t.gameObject.AddComponent<BoxCollider>().size = size;
        return t;
    }
}

public class LevelPoint : MonoBehaviour
{
    public bool inStartRoom, Truck;
    public RoomVolume Room;
}

public class RoomVolume : MonoBehaviour
{
    internal static readonly List<RoomVolume> live = new();

    public bool Truck, Extraction;

    private void OnEnable() => live.Add(this);

    private void OnDisable() => live.Remove(this);
}

// Finds the rooms whose volume holds this object, every frame.
public class RoomVolumeCheck : MonoBehaviour
{
    public List<RoomVolume> CurrentRooms = new();
    public bool inTruck, inExtractionPoint;

    private void Update()
    {
        CurrentRooms.Clear();
        foreach (RoomVolume room in RoomVolume.live)
        {
            Collider box = room ? room.GetComponent<Collider>() : null;
            if (box && box.bounds.Contains(transform.position)) CurrentRooms.Add(room);
        }
        inTruck = CurrentRooms.Exists(r => r.Truck);
        inExtractionPoint = CurrentRooms.Exists(r => r.Extraction);
    }
}
