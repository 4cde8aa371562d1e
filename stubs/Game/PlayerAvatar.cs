// Stand-in for the game's PlayerAvatar (written from the plug-in's callers; not the game's code).
// Players are avatars the host adds: PlayerAvatar.Create builds one with its parts and lists it in GameDirector.
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;

    public PhotonView photonView;
    public string playerName, steamID;
    public bool isLocal, isDisabled, deadSet, isTumbling;
    public float enemyVisionFreezeTimer;
    public Rigidbody rb;
    public Camera localCamera;
    public PlayerHealth playerHealth;
    public PhysGrabber physGrabber;
    public PlayerTumble tumble;
    public PlayerVoiceChat voiceChat;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PlayerCosmetics playerCosmetics;
    public PlayerDeathHead playerDeathHead;
    public PlayerVisionTarget PlayerVisionTarget;
    public RoomVolumeCheck RoomVolumeCheck;
    public FlashlightController flashlightController;
    public WorldSpaceUIPlayerName worldSpaceUIPlayerName;

    // Test hook: the last chat line this player spoke.
    public string lastChatMessage;

    public void ChatMessageSend(string message) => ChatMessageSpeak(message);

    public void ChatMessageSpeak(string _message, bool crouching = false)
    {
        lastChatMessage = _message;
    }

    public void PlayerDeath(int enemyIndex = -1)
    {
        if (deadSet) return;
        deadSet = true;
        isDisabled = true;
        if (physGrabber) physGrabber.ReleaseObject(-1);
        if (playerDeathHead)
        {
            playerDeathHead.transform.position = PlayerVisionTarget && PlayerVisionTarget.VisionTransform
                ? PlayerVisionTarget.VisionTransform.position : transform.position;
            playerDeathHead.gameObject.SetActive(true);
        }
    }

    public void Revive(bool revivedByTruck)
    {
        if (!deadSet) return;
        if (playerDeathHead)
        {
            transform.position = playerDeathHead.transform.position;
            playerDeathHead.gameObject.SetActive(false);
        }
        deadSet = false;
        isDisabled = false;
        if (playerHealth) playerHealth.health = playerHealth.maxHealth;
    }

    public void Spawn(Vector3 position, Quaternion rotation, bool effects)
    {
        transform.SetPositionAndRotation(position, rotation);
        if (rb) { rb.position = position; rb.linearVelocity = Vector3.zero; }
        PlayerController controller = PlayerController.instance;
        if (controller && controller.playerAvatarScript == this && controller.transform != transform)
            controller.transform.SetPositionAndRotation(position, rotation);
    }

    private void Update()
    {
        if (enemyVisionFreezeTimer > 0f) enemyVisionFreezeTimer -= Time.deltaTime;
    }

    private void OnDestroy()
    {
        if (GameDirector.instance) GameDirector.instance.PlayerList.Remove(this);
        if (RunManager.instance && voiceChat) RunManager.instance.voiceChats.Remove(voiceChat);
    }

    // Host/test hook: builds a player with every part the plug-in reaches, standing at position.
    // The first local player becomes PlayerAvatar.instance, PlayerController.instance and PhysGrabber.instance.
    public static PlayerAvatar Create(string name, Vector3 position, bool local = true)
    {
        var root = new GameObject("Player " + name) { tag = "Player", layer = LayerMask.NameToLayer("Player") };
        root.transform.position = position;
        var body = root.AddComponent<CapsuleCollider>();
        body.center = Vector3.up * 0.9f;
        body.height = 1.8f;
        body.radius = 0.3f;
        var p = root.AddComponent<PlayerAvatar>();
        p.playerName = name;
        p.steamID = name;
        p.isLocal = local;
        p.photonView = root.AddComponent<PhotonView>();
        p.rb = root.AddComponent<Rigidbody>();

        p.playerHealth = root.AddComponent<PlayerHealth>();
        p.playerHealth.playerAvatar = p;
        p.physGrabber = Part<PhysGrabber>(root, "Phys Grabber");
        p.physGrabber.playerAvatar = p;
        p.physGrabber.physGrabPoint = Child(p.physGrabber.transform, "Grab Point", Vector3.forward);
        p.tumble = Part<PlayerTumble>(root, "Tumble");
        p.tumble.playerAvatar = p;
        p.PlayerVisionTarget = Part<PlayerVisionTarget>(root, "Vision Target");
        p.PlayerVisionTarget.VisionTransform = Child(p.PlayerVisionTarget.transform, "Vision", Vector3.up * 1.5f);
        p.RoomVolumeCheck = Part<RoomVolumeCheck>(root, "Room Volume Check");
        p.flashlightController = Part<FlashlightController>(root, "Flashlight");
        p.worldSpaceUIPlayerName = Part<WorldSpaceUIPlayerName>(root, "Name");
        p.playerAvatarVisuals = PlayerAvatarVisuals.Create(root.transform);
        p.playerCosmetics = Part<PlayerCosmetics>(root, "Cosmetics");
        foreach (SemiFunc.CosmeticType type in System.Enum.GetValues(typeof(SemiFunc.CosmeticType)))
            p.playerCosmetics.cosmeticParents.Add(new PlayerCosmetics.CosmeticParent
                { cosmeticType = type, parent = Child(p.playerCosmetics.transform, type.ToString(), Vector3.zero) });
        if (local)
        {
            // The local player's view: the main camera at eye height, with the game's camera helpers on it.
            p.localCamera = Part<Camera>(root, "Camera");
            p.localCamera.gameObject.tag = "MainCamera";
            p.localCamera.transform.localPosition = Vector3.up * 1.5f;
            p.localCamera.gameObject.AddComponent<CameraUtils>();
            p.localCamera.gameObject.AddComponent<CameraGlitch>();
        }
        else p.photonView.Owner = new Photon.Realtime.Player(GameDirector.instance ? GameDirector.instance.PlayerList.Count + 1 : 2, name);

        p.voiceChat = Part<PlayerVoiceChat>(root, "Voice");
        p.voiceChat.playerAvatar = p;
        p.voiceChat.photonView = p.photonView;
        p.voiceChat.audioSource = p.voiceChat.gameObject.AddComponent<AudioSource>();
        var tts = new GameObject("TTS");
        tts.SetActive(false);
        tts.transform.SetParent(p.voiceChat.transform, false);
        tts.AddComponent<AudioSource>();
        tts.AddComponent<TTSVoice>().voices.Add(tts.AddComponent<Strobotnik.Klattersynth.KlattVoice>());
        p.voiceChat.TTSprefab = tts;

        var head = new GameObject("Death Head " + name);
        head.SetActive(false);
        head.AddComponent<PhotonView>();
        head.AddComponent<Rigidbody>();
        p.playerDeathHead = head.AddComponent<PlayerDeathHead>();
        p.playerDeathHead.physGrabObject = head.AddComponent<PhysGrabObject>();

        if (!GameDirector.instance) GameDirector.instance = new GameObject("Game Director").AddComponent<GameDirector>();
        GameDirector.instance.PlayerList.Add(p);
        if (RunManager.instance) RunManager.instance.voiceChats.Add(p.voiceChat);
        if (local && !instance)
        {
            instance = p;
            PhysGrabber.instance = p.physGrabber;
            var controller = root.AddComponent<PlayerController>();
            controller.playerAvatarScript = p;
            controller.rb = p.rb;
            PlayerController.instance = controller;
        }
        return p;
    }

    internal static T Part<T>(GameObject root, string name) where T : Component =>
        Child(root.transform, name, Vector3.zero).gameObject.AddComponent<T>();

    internal static Transform Child(Transform parent, string name, Vector3 localPosition)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = localPosition;
        return t;
    }
}
