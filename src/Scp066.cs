using Photon.Pun;
using UnityEngine;

namespace SCPItems;

// SCP-066, the Happy Yarn. A rolling valuable that keeps near the players.
//
//   Every so often, when someone is near, it asks "Eric?" and listens. If somebody
//   answers over voice chat, it plays a few notes. If nobody does, Beethoven's 5th,
//   loud enough to draw enemies over.
//
// Secured in a cart, the truck or an extraction point, it stays quiet when ignored.

internal class Scp066 : Creature
{
    protected override float Speed => Plugin.YarnSpeed.Value;

    private const float Scale = 1.5f; // big across, the way it is drawn from above
    private const float Height = 0.48f;
    private static AudioClip blast, rolling;
    private static readonly AudioClip[] erics = new AudioClip[3];
    private static readonly AudioClip[] notes = new AudioClip[6];

    private float askIn, heard, think, noteIn;
    private bool listening;
    private float waiting = -1f;
    private bool secured;
    private SemiWorldText words;
    private Transform spin;
    private Vector3 lastPos;
    private float speedSeen;
    private AudioSource rollLoop;

    // Prefab names the model is built from
    internal static readonly string[] Parts = { "scp066" };

    internal static void BuildAndRegister()
    {
        var item = Build.Loot("Valuable SCP-066", Build.MediumLoot, Parts,
            ValuableVolume.Type.Medium, Plugin.YarnValueMin.Value,
            Plugin.YarnValueMax.Value, scale: Scale);
        Build.Feel(item, "Light++", "Strong+", "Leather Medium");

        var words = item.AddComponent<SemiWorldText>();
        words.widthMultiplier = Scale;
        words.rowGrowth = SemiWorldText.RowGrowth.Up;

        item.AddComponent<Scp066>();
        Build.RegisterLoot(item, Plugin.YarnInLevels.Value);
    }

    protected override void Awake()
    {
        base.Awake();

        words = GetComponent<SemiWorldText>();

        // The model goes on an empty, so spinning never touches where sound comes from
        var model = transform.Find("SL Model");
        if (model)
        {
            spin = new GameObject("SCP-066 Spin")
            {
                layer = model.gameObject.layer,
            }.transform;
            spin.SetParent(model.parent, false);
            // The pivot is raised by half the height so the model spins about its middle.
            spin.localPosition = model.localPosition + Vector3.up * Height * 0.5f;
            model.SetParent(spin, true);
        }

        lastPos = transform.position;
        askIn = Random.Range(15f, 30f);
        noteIn = Random.Range(20f, 60f);
    }

    private void Start()
    {
        // Clips are static and loaded by the first instance to start. Later ones reuse them.
        if (!blast)
        {
            blast = SlAssets.LoadSound("scp066_beethoven");
            rolling = SlAssets.LoadSound("scp066_rolling");
            for (var i = 0; i < erics.Length; i++)
                erics[i] = SlAssets.LoadSound("scp066_eric" + (i + 1));
            for (var i = 0; i < notes.Length; i++)
                notes[i] = SlAssets.LoadSound("scp066_notes" + (i + 1));
        }
        rollLoop = SlAssets.Loop(rolling, transform);
    }

    private void Update()
    {
        Animate();

        if (physGrabObject && physGrabObject.grabbedLocal && ItemInfoUI.instance)
            ItemInfoUI.instance.ItemInfoText(null, "SCP-066");

        // Only the host decides when to ask and listen. Every client still animates and shows the
        // item name.
        if (!IsHost || !SemiFunc.RunIsLevel() || !physGrabObject) return;

        var dt = Time.deltaTime;
        secured = InCart ||
                  (physGrabObject.roomVolumeCheck && (physGrabObject.roomVolumeCheck.inExtractionPoint ||
                                          physGrabObject.roomVolumeCheck.inTruck));

        if (listening)
        {
            Listen(dt);
            // While listening, both the ask and note timers are frozen.
            return;
        }

        var near = NearestPlayer(Plugin.YarnAskRange.Value, out _);

        if ((askIn -= dt) <= 0f)
        {
            if (near != null)
            {
                var pick = Random.Range(0, erics.Length);
                Send(0, pick);
                // The wait starts negative by the question's length plus 0.2 s, so Listen counts
                // up through zero as Eric stops talking. A 1.5 s clip gives -1.7. A missing clip
                // starts listening at once.
                waiting = erics[pick] ? -erics[pick].length - 0.2f : 0f; // talks first
                heard = 0f;
                listening = true;
            }
            else
            {
                // With nobody near, it tries again in 5 s rather than waiting a full interval.
                askIn = 5f;
            }
            return;
        }

        // Now and then it plays a few notes for whoever is near
        if ((noteIn -= dt) <= 0f)
        {
            // The timer resets even when nobody is near, so a missed turn waits a whole new
            // interval.
            noteIn = Random.Range(30f, 70f);
            if (near != null)
                Send(1, Random.Range(0, notes.Length));
        }
    }

    // Anyone close enough and loud enough on voice chat counts as an answer.
    private void Listen(float dt)
    {
        waiting += dt;
        if (waiting < 0f) return; // Eric is still talking

        var answered = false;
        foreach (var player in SemiFunc.PlayerGetList())
        {
            if (!player || player.isDisabled || player.deadSet || !player.voiceChat) continue;
            if (player.voiceChat.clipLoudness < Plugin.YarnLoudness.Value) continue;
            // Two metres of slack past the asking range, so someone who stepped back after being
            // asked still counts.
            if (Vector3.Distance(player.transform.position, transform.position) >
                Plugin.YarnAskRange.Value + 2f) continue;
            answered = true;
            break;
        }

        if (answered)
        {
            // Heard time only grows on frames with an answer and is never reset while listening,
            // so 0.3 s of speech may be spread over gaps.
            if ((heard += dt) >= 0.3f) // a sentence, not a syllable
            {
                listening = false;
                askIn = Next();
                Plugin.Log.LogInfo("SCP-066: somebody answered.");
                Send(1, Random.Range(0, notes.Length));
                return;
            }
        }

        // Waiting is measured from the end of the question, so the answer window is
        // YarnAnswerSeconds after Eric finishes.
        if (waiting < Plugin.YarnAnswerSeconds.Value) return;

        if (secured)
        {
            // In the truck there is nobody to disappoint, and Beethoven is not for
            // an empty truck
            listening = false;
            askIn = Next();
            return;
        }

        listening = false;
        // The music's length is added so the next question never starts while Beethoven is still
        // playing.
        askIn = Next() + blast.length;
        Send(2, 0);
        SemiFunc.EnemyInvestigate(transform.position, Plugin.YarnNoiseRange.Value);
        Plugin.Log.LogInfo("SCP-066: nobody answered. Beethoven.");
    }

    private static float Next()
    {
        var every = Plugin.YarnAskEvery.Value;
        return Random.Range(every * 0.7f, every * 1.3f);
    }

    // 0 = Eric asks, 1 = notes, 2 = Beethoven. Everyone builds their own sound, so
    // nobody pays the network for it.
    private void Send(int what, int which)
    {
        if (SemiFunc.IsMultiplayer())
            photonView.RPC(nameof(SoundRPC), RpcTarget.All, what, which);
        else
            SoundRPC(what, which);
    }

    [PunRPC]
    public void SoundRPC(int what, int which, PhotonMessageInfo info = default)
    {
        if (!SemiFunc.MasterOnlyRPC(info)) return;

        if (what == 0)
        {
            // The index is clamped so a bad value from the network stays inside the array.
            SlAssets.Play(erics[Mathf.Clamp(which, 0, erics.Length - 1)],
                transform.position, transform, 0.9f, 12f);
            if (words) words.ShowText("Eric?", 2.5f);
        }
        else if (what == 1)
        {
            SlAssets.Play(notes[Mathf.Clamp(which, 0, notes.Length - 1)],
                transform.position, transform, 0.7f, 14f);
        }
        else
        {
            SlAssets.Play(blast, transform.position, transform, Plugin.YarnVolume.Value);
        }
    }

    protected override void FixedUpdate()
    {
        if (IsHost && SemiFunc.RunIsLevel() && Free && (think -= Time.fixedDeltaTime) <= 0f)
            Decide();
        base.FixedUpdate();
    }

    // A little way off the nearest player, measured from them. Yarn never
    // reaches past that: it is company, not a chase.
    private void Decide()
    {
        think = Random.Range(1.5f, 4f);

        var near = NearestPlayer(Plugin.YarnFollowRange.Value, out var distance);
        if (near && distance > 2f)
        {
            var away = transform.position - near.transform.position;
            away.y = 0f;
            // The target sits 1.5 m away from the player on the yarn's own side, so it approaches
            // without pushing into them.
            WalkTo(near.transform.position + away.normalized * 1.5f);
            think = 1.5f;
        }
        else if (!near && Random.value < 0.3f)
        {
            WalkTo(transform.position +
                   Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) *
                   Vector3.forward * Random.Range(1.5f, 4f));
        }
        else
        {
            Stop();
        }
    }

    // The faster it is going, the faster it spins, and the roll gets louder.
    // Held, it does not spin.
    private void Animate()
    {
        // The floor keeps the speed division finite on a zero-length frame.
        var dt = Mathf.Max(Time.deltaTime, 0.001f);
        var v = transform.position - lastPos;
        v.y = 0f;
        lastPos = transform.position;

        var speed = Held ? 0f : Mathf.Min(v.magnitude / dt, 4f);
        speedSeen = Mathf.Lerp(speedSeen, speed, dt * 8f);

        if (spin && speed > 0.05f)
        {
            // Roll angle is distance over radius. At speed 2 and dt 0.02: 0.04 / 0.24 ≈ 0.167 rad
            // ≈ 9.5°.
            var angle = speed * dt / (Height * 0.5f) * Mathf.Rad2Deg; // by the distance gone
            spin.localRotation = Quaternion.AngleAxis(angle, Vector3.right) * spin.localRotation;
        }

        if (rollLoop)
            rollLoop.volume = Mathf.MoveTowards(rollLoop.volume,
                Mathf.Clamp01(speedSeen * 0.8f) * 0.5f, dt * 2f);
    }
}
