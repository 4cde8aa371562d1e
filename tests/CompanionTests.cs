/*
 * Drives SCP companion loot and items through a stepped engine loop, one scene per test. Each test
 * boots a level, spawns objects with Host.Loot or Host.Item, grabs them, presses use, advances
 * time with EngineLoop.Run or Step, and then checks health, HUD text, voice transmission, audio
 * sources and positions. Sounding and RunUntil poll for conditions that arrive at an uncertain
 * moment. Worn looks up the mask under the player's hat cosmetic parent.
 */
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace SCPItems.Tests;

public class CompanionTests
{
    /// <summary>
    /// Matches on a clip-name prefix, so longer clip names that start with the given text also
    /// count. Sources with no clip are skipped before the name is read.
    /// </summary>
    private static bool Sounding(string clip) =>
        Object.FindObjectsOfType<AudioSource>().Any(a => a.isPlaying && a.clip && a.clip.name.StartsWith(clip));

    /// <summary>
    /// Polls rather than waiting a fixed time. The condition is checked after each step, so a
    /// condition that is already true still costs one step. The loop counter adds 0.02 per step, so
    /// a 20 s budget allows at most 1000 steps. Returns false if the budget runs out.
    /// </summary>
    private static bool RunUntil(float seconds, System.Func<bool> done)
    {
        for (float t = 0f; t < seconds; t += 0.02f)
        {
            EngineLoop.Step();
            if (done()) return true;
        }
        return false;
    }

    /// <summary>
    /// First throws if the player has no hat cosmetic parent. Find returns null while the mask is
    /// not worn, which the mask tests rely on with Assert.Null.
    /// </summary>
    private static Transform Worn(PlayerAvatar p) =>
        p.playerCosmetics.cosmeticParents.First(c => c.cosmeticType == SemiFunc.CosmeticType.Hat).parent.Find("SCP-035 (worn)");

    [Fact]
    public void RingSparesHalfOfEachHitThenPutsTheWearerToSleepAndSlipsOff()
    {
        // Two players: the second one shows that the muting affects only the wearer.
        PlayerAvatar p = Boot.Level(2);
        PlayerAvatar other = GameDirector.instance.PlayerList[1];
        SemiUI Bar() => Object.FindObjectsOfType<SemiUI>().SingleOrDefault(u => u.name == "SCP-714 Bar");
        var ui = ItemInfoUI.instance;
        GameObject ring = Host.Loot("Valuable SCP-714", p.transform.position + Vector3.forward);
        Host.Grab(p, ring);
        Host.PressUse();
        Assert.Equal("SCP-714: you feel safe. And tired.", ui.messageCurrent);
        EngineLoop.Step();
        Assert.True(Bar().shown);   // the drowsiness bar on the HUD
        Assert.False(ring.GetComponent<PhysGrabObject>().grabbed);
        // Each hit is halved, but the 1-point hit still costs 1. From 100 that gives 100 - 5 - 1 =
        // 94.
        p.playerHealth.Hurt(10, false);
        p.playerHealth.Hurt(1, false);
        Assert.Equal(94, p.playerHealth.health);

        // Drowsiness is staged: after 60 s the wearer slows to 0.75 speed, and 60.5 s later they
        // tumble asleep at 0.01 speed with their voice muted.
        EngineLoop.Run(60f);
        Assert.Equal(0.75f, PlayerController.instance.overrideSpeedMultiplier, 0.01f);
        EngineLoop.Run(60.5f);
        Assert.True(p.isTumbling);
        Assert.Equal(0.01f, PlayerController.instance.overrideSpeedMultiplier);
        Assert.False(p.voiceChat.recorder.TransmitEnabled);
        Assert.True(other.voiceChat.recorder.TransmitEnabled);   // only the sleeper is muted

        // Twenty seconds into sleep the ring comes off. Its collider is back on and hits land in
        // full again: 94 - 10 = 84.
        EngineLoop.Run(20f);
        Assert.True(p.voiceChat.recorder.TransmitEnabled);
        Assert.Equal("SCP-714 has slipped off.", ui.messageCurrent);
        Assert.False(Bar().shown);
        Assert.True(ring.GetComponentInChildren<Collider>().enabled);
        p.playerHealth.Hurt(10, false);
        Assert.Equal(84, p.playerHealth.health);
    }

    [Fact]
    public void BellSendsMrDeedsToCarryTheNearestLootToTheExtractionPoint()
    {
        PlayerAvatar p = Boot.Level();
        // Two pieces of loot at different distances. The one at (1, 0.2, 1) is nearer to the bell
        // than the one at (-2, 0.2, 3), so only the nearer one should move.
        GameObject loot = Host.Loot("Valuable SCP-012", new Vector3(1f, 0.2f, 1f));
        GameObject farther = Host.Loot("Valuable SCP-012", new Vector3(-2f, 0.2f, 3f));
        var door = new GameObject("Door");
        door.transform.position = new Vector3(10f, 1f, 0.8f);
        door.AddComponent<BoxCollider>().size = new Vector3(0.1f, 2f, 1.5f);
        var doorRb = door.AddComponent<Rigidbody>();
        door.AddComponent<HingeJoint>().axis = Vector3.up;
        door.AddComponent<PhysGrabHinge>();
        var ui = ItemInfoUI.instance;
        GameObject bell = Host.Item("Item SCP 662", p.transform.position + Vector3.forward * 0.5f);
        Host.Grab(p, bell);
        Host.PressUse();
        Assert.Equal("Mr. Deeds: Right away, sir.", ui.messageCurrent);
        // Each ring costs a sixth of the charge, so a full battery gives six rings.
        Assert.Equal(100f - 100f / 6f, bell.GetComponent<ItemBattery>().batteryLife, 0.01f);

        // He waits at the closed door and swings it; the engine would turn it open.
        EngineLoop.Run(5f);
        // The door's thin collider sits at x = 10, so carried loot at x 8.5 to 9.2 has stopped
        // just in front of it.
        Assert.InRange(loot.transform.position.x, 8.5f, 9.2f);
        Assert.Equal(2.5f, doorRb.angularVelocity.magnitude, 0.01f);
        // Setting the hinge angle stands in for the door swinging open under the push measured
        // above.
        door.GetComponent<HingeJoint>().angle = 80f;
        float x = loot.transform.position.x;
        EngineLoop.Run(1f);
        // Once the door is open the loot moves about 2.4 m per second.
        Assert.Equal(2.4f, loot.transform.position.x - x, 0.1f);
        EngineLoop.Run(15f);
        // Delivery ends near x = 40, where the extraction point lies in these levels. The Butler
        // component is then gone from the loot.
        Assert.InRange(loot.transform.position.x, 39.5f, 40.5f);
        Assert.False(loot.GetComponent<Butler>());
        Assert.Equal(new Vector3(-2f, 0.2f, 3f), farther.transform.position);
    }

    [Fact]
    public void JosieFollowsTheNearestPlayerAndStaysPutInTheExtractionPoint()
    {
        PlayerAvatar p = Boot.Level();
        // The cat starts 4 m along +x from the player, so following means negative x velocity.
        GameObject cat = Host.Loot("Valuable SCP-529", p.transform.position + Vector3.right * 4f);
        var rb = cat.GetComponent<Rigidbody>();
        EngineLoop.Run(1.5f);
        Assert.Equal(-1.3f, rb.linearVelocity.x, 0.01f);

        // Inside the extraction point and 1 m from the player, the cat stops and switches to a
        // quiet sleepy purr at 0.35 volume.
        cat.transform.position = new Vector3(40f, 0.1f, 0f);
        p.transform.position = new Vector3(41f, 0f, 0f);
        EngineLoop.Run(1f);
        Assert.Equal(0f, rb.linearVelocity.x);
        Assert.Equal(0.35f, Object.FindObjectsOfType<AudioSource>().Single(a => a.clip && a.clip.name == "scp529_purr_sleepy").volume, 0.01f);
        Assert.True(RunUntil(20f, () => Sounding("scp529_meow")));
    }

    [Fact]
    public void YarnPlaysNotesWhenAnsweredAndBeethovenThatDrawsMonstersWhenNot()
    {
        PlayerAvatar p = Boot.Level();
        // Player at x = 10 and yarn at x = 14. The monster at x = 40 is 26 m from the yarn and the
        // one at (14, 0, 36) is 36 m away, so the summoning reach lies between those two
        // distances.
        p.transform.position = new Vector3(10f, 0f, 0f);
        GameObject yarn = Host.Loot("Valuable SCP-066", new Vector3(14f, 0.2f, 0f));
        var look = Host.Monster(new Vector3(40f, 0f, 0f)).GetComponent<EnemyStateInvestigate>();
        var beyond = Host.Monster(new Vector3(14f, 0f, 36f)).GetComponent<EnemyStateInvestigate>();

        // The call-out appears within 31 s while the yarn rolls towards the player at 0.9 m/s.
        Assert.True(RunUntil(31f, () => yarn.GetComponent<SemiWorldText>().text == "Eric?"));
        Assert.Equal(-0.9f, yarn.GetComponent<Rigidbody>().linearVelocity.x, 0.01f);
        // Any voice level at 0.02 counts as an answer and gets the notes clip. Silence is restored
        // afterwards so that the next call goes unanswered.
        p.voiceChat.clipLoudness = 0.02f;
        Assert.True(RunUntil(5f, () => Sounding("scp066_notes")));
        Assert.Contains(ManualLogSource.Lines, l => l.EndsWith("SCP-066: somebody answered."));
        p.voiceChat.clipLoudness = 0f;

        // An unanswered call is followed within 5 s by the symphony, which sends the nearer
        // monster to investigate the yarn's exact position.
        Assert.True(RunUntil(60f, () => Sounding("scp066_eric")));
        Assert.False(look.onInvestigateTriggered);
        Assert.True(RunUntil(5f, () => look.onInvestigateTriggered));
        Assert.True(Sounding("scp066_beethoven"));
        Assert.Equal(yarn.transform.position, look.onInvestigateTriggeredPosition);
        Assert.False(beyond.onInvestigateTriggered);
    }

    [Fact]
    public void RungBellBringsACopyOfTheRingerThatVanishesWhenSeenUpClose()
    {
        PlayerAvatar p = Boot.Level();
        // Facing +x, so at first the player looks away from where the copy will appear.
        p.transform.SetPositionAndRotation(new Vector3(2f, 0f, 0f), Quaternion.LookRotation(Vector3.right));
        GameObject bell = Host.Loot("Valuable SCP-513", p.transform.position + Vector3.right);
        Host.Grab(p, bell);
        Host.PressUse();

        // Only a transform of that name that has children counts.
        Transform Copy() => Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.name == "SCP-513-1" && t.childCount > 0);
        Assert.True(RunUntil(40f, () => Copy()));
        Transform copy = Copy();
        // The copy appears at least 10 m from the ringer.
        Assert.True(Vector3.Distance(copy.transform.position, p.transform.position) >= 10f);
        // Places the player 6 m from the copy, looking straight at it. Within 0.3 s the copy is
        // destroyed and one long camera glitch plays.
        Vector3 to = (copy.transform.position - p.transform.position).normalized * 6f;
        p.transform.position = copy.transform.position - to;
        p.transform.rotation = Quaternion.LookRotation(to);
        EngineLoop.Run(0.3f);
        Assert.False(copy);
        Assert.Equal(1, CameraGlitch.Instance.longGlitches);
    }

    [Fact]
    public void BellKnockedSoonAfterBeingLetGoHauntsThoseInItsRoom()
    {
        PlayerAvatar p = Boot.Level(2);
        PlayerAvatar other = GameDirector.instance.PlayerList[1];
        p.transform.position = new Vector3(10f, 0f, -3f);
        GameObject bell = Host.Loot("Valuable SCP-513", new Vector3(10f, 0.2f, 3f));
        // A knock of 4 m/s relative speed, sent by hand as a collision.
        var knock = new Collision { relativeVelocity = Vector3.up * 4f };
        Host.Grab(other, bell);
        Host.Release(other);
        // A knock 3.1 s after release is too late to haunt. The second knock, straight after
        // release, spawns a follower for the player 6 m away.
        EngineLoop.Run(3.1f);
        Physics.SendCollisionEnter(bell, knock);
        Assert.False(Object.FindObjectOfType<Scp513Follower>());

        Host.Grab(other, bell);
        Host.Release(other);
        Physics.SendCollisionEnter(bell, knock);
        Assert.True(Object.FindObjectOfType<Scp513Follower>());
    }

    [Fact]
    public void MaskPutOnDrainsTheWearerAndComesOffWhenSomeoneElseGrabsIt()
    {
        PlayerAvatar p = Boot.Level(2);
        PlayerAvatar other = GameDirector.instance.PlayerList[1];
        GameObject mask = Host.Loot("Valuable SCP-035", p.transform.position + Vector3.forward);
        Host.Grab(p, mask);
        // Using the mask puts it on: it leaves the hand, appears on the head, and speaks through
        // the wearer's chat.
        Host.PressUse();
        Assert.NotNull(Worn(p));
        Assert.False(mask.GetComponent<PhysGrabObject>().grabbed);
        Assert.NotNull(p.lastChatMessage);
        // After 6.1 s of wearing, one health point has been drained.
        EngineLoop.Run(6.1f);
        Assert.Equal(99, p.playerHealth.health);

        // Once another player grabs the mask it comes off the wearer. Health stays at 99, so the
        // drain has stopped.
        Host.Grab(other, mask);
        EngineLoop.Run(6.1f);
        Assert.Null(Worn(p));
        Assert.Equal(99, p.playerHealth.health);
    }

    [Fact]
    public void MaskHeldTwentySecondsGoesOnUntilTheWearerDies()
    {
        PlayerAvatar p = Boot.Level();
        GameObject mask = Host.Loot("Valuable SCP-035", p.transform.position + Vector3.forward);
        Host.Grab(p, mask);
        // Holding for 19.9 s is not enough. After 20.1 s the mask goes on by itself.
        EngineLoop.Run(19.9f);
        Assert.Null(Worn(p));
        EngineLoop.Run(0.2f);
        Assert.NotNull(Worn(p));
        // A 200-point hit kills the wearer. On the next step the mask is off and its collider is
        // enabled again.
        p.playerHealth.Hurt(200, false);
        EngineLoop.Step();
        Assert.Null(Worn(p));
        Assert.True(mask.GetComponentInChildren<Collider>().enabled);
    }

    [Fact]
    public void MaskSeenChoosesAViewerAfterAMinuteButNotOneUnderMinHealth()
    {
        PlayerAvatar p = Boot.Level();
        p.transform.position = new Vector3(10f, 0f, -2f);
        Host.Loot("Valuable SCP-035", new Vector3(10f, 0.5f, 1f));
        EngineLoop.Run(59.9f);
        Assert.Null(Worn(p));
        // At 4 health the viewer is passed over for 90.3 s. At exactly 5 they are chosen within
        // 2.1 s, so the minimum is inclusive.
        p.playerHealth.health = 4;
        EngineLoop.Run(90.3f);
        Assert.Null(Worn(p));
        p.playerHealth.health = 5;
        EngineLoop.Run(2.1f);
        Assert.NotNull(Worn(p));
    }

    [Fact]
    public void ScoreDrainsItsHolderAndGetsFurtherWrittenEveryFourDrops()
    {
        PlayerAvatar p = Boot.Level();
        GameObject score = Host.Loot("Valuable SCP-012", p.transform.position + Vector3.forward);
        Host.Grab(p, score);
        // The speech starts within 8.1 s of grabbing. By about 20 s of holding, 4 health is gone
        // and the page shows the texture for its first written stage.
        Assert.True(RunUntil(8.1f, () => Sounding("scp012_speech")));
        EngineLoop.Run(12.1f);
        Assert.Equal(96, p.playerHealth.health);
        Material page = score.GetComponentInChildren<MeshRenderer>().material;
        Assert.Equal("scp012_1_albedo", page.mainTexture.name);
    }
}
