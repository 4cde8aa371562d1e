using System;
using Photon.Pun;
using UnityEngine;

namespace SCPItems;

/// <summary>
/// SCP-012, as a small valuable. While held it whispers to the one holding it now and
/// then. On the host, whoever holds it takes a point of damage every few seconds, and as
/// the damage adds up its texture moves through four stages.
/// </summary>
internal class Scp012 : HeldLoot
{
    internal static readonly string[] Parts = ["scp012"];

    protected override bool Usable => false;
    protected override string Hint => "SCP-012";

    internal static void BuildAndRegister()
    {
        var instance = Build.Loot("Valuable SCP-012", Build.SmallLoot, Parts,
            ValuableVolume.Type.Small, Plugin.ScoreValueMin.Value, Plugin.ScoreValueMax.Value, 1f, 1.5f);
        Build.Feel(instance, "Light++", "Strong+", "Leather Medium");
        instance.AddComponent<Scp012>();
        Build.RegisterLoot(instance, Plugin.ScoreInLevels.Value);
    }

    private void Start()
    {
        // The textures and sounds are static, so only the first book to start loads them. Only
        // stage 0 is checked.
        if (!stages[0])
        {
            for (int i = 0; i < stages.Length; i++) stages[i] = SlAssets.LoadTexture($"scp012_{i}_albedo", false);
            for (int i = 0; i < speech.Length; i++) speech[i] = SlAssets.LoadSound($"scp012_speech{i + 1}");
        }

        var parts = GetComponentsInChildren<MeshRenderer>(true);
        mats = new Material[parts.Length];
        // `.material` gives this book its own copies, so a stage change shows on this book only.
        for (int i = 0; i < parts.Length; i++) mats[i] = parts[i].material;
        drainIn = Plugin.ScoreDrainSeconds.Value;
    }

    /// <summary>
    /// The first whisper comes after 8 s of being held. The timer only runs while held here.
    /// </summary>
    private float whisperIn = 8f;
    private float drainIn;
    private int drops;
    private int stage;
    private Material[] mats;

    private static readonly Texture2D[] stages = new Texture2D[4];
    private static readonly AudioClip[] speech = new AudioClip[7];

    protected override void Update()
    {
        base.Update();
        if (!SemiFunc.RunIsLevel() || !physGrabObject) return;

        // The book whispers to whoever holds it, every 30 to 50 seconds.
        if (physGrabObject.grabbedLocal && (whisperIn -= Time.deltaTime) <= 0f)
        {
            whisperIn = UnityEngine.Random.Range(30f, 50f);
            var me = PlayerAvatar.instance;
            if (me) SlAssets.Play(speech[UnityEngine.Random.Range(0, speech.Length)], me.transform.position, me.transform, 0.5f, 4f);
        }

        if (!IsHost) return;

        // The first player grabbing it is hurt once per drain period; letting go resets the timer.
        PlayerAvatar holder = null;
        foreach (var grabber in physGrabObject.playerGrabbing)
            if (grabber && grabber.playerAvatar) { holder = grabber.playerAvatar; break; }

        // The timer resets while no one holds it, so a grab shorter than the drain period never
        // hurts.
        if (!holder || holder.isDisabled || !holder.playerHealth) { drainIn = Plugin.ScoreDrainSeconds.Value; return; }
        if ((drainIn -= Time.deltaTime) > 0f) return;
        drainIn = Plugin.ScoreDrainSeconds.Value;

        holder.playerHealth.HurtOther(1, holder.transform.position, false, -1, false);

        // With 3 drops per stage: drops 1–2 are stage 0, 3–5 stage 1, 6–8 stage 2, and 9 on stage
        // 3. `drops` never goes down.
        int s = Mathf.Min(3, ++drops / Mathf.Max(1, Plugin.ScoreDropsPerStage.Value));
        if (s == stage) return;    // not a new stage - so not worth saying anything about

        if (SemiFunc.IsMultiplayer()) photonView.RPC(nameof(StageRPC), RpcTarget.All, s);
        else StageRPC(s);
    }

    /// <summary>Shows the texture of the given stage on every material of the book.</summary>
    [Photon.Pun.PunRPC]
    public void StageRPC(int s, Photon.Pun.PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info)) return;
        // The clamp keeps any received value inside the four stages.
        stage = Mathf.Clamp(s, 0, 3);
        var tex = stages[stage];
        if (!tex || mats == null) return;
        // The texture is set on whichever of these properties the shader has.
        foreach (var mat in mats)
            foreach (var prop in new[] { "_AlbedoTexture", "_BaseTexture", "_MainTex", "_BaseMap" })
                if (mat && mat.HasProperty(prop)) mat.SetTexture(prop, tex);
    }
}
