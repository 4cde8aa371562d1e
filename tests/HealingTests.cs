/*
 * Drives the healing items through a booted level and checks their timings and amounts by reading
 * health, HUD messages, recorded GUI textures, player-controller overrides and rigidbody
 * velocities. Each test starts with Boot.Level, spawns its item through the Host helpers and
 * advances time with EngineLoop in chunks chosen to fall just either side of a threshold. A pair
 * of Run calls therefore brackets the moment something happens rather than naming it exactly.
 */
using System;
using System.Linq;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

namespace SCPItems.Tests;

public class HealingTests
{
    /// <summary>
    /// A fixed world point shared by the toothbrush and jelly-hop tests; the hop test moves the
    /// player there too, so the jelly's direction depends only on their 4 m offset along x.
    /// </summary>
    private static readonly Vector3 Room2 = new(20f, 0f, 0f);

    /// <summary>
    /// Starting at 10 health leaves room for the heal to show: 10 + 19 × 3 = 67 after 18.5 s, then
    /// 67 − 3 × 6 = 49 once three hurting ticks land before 21.5 s. With ticks at 0, 1, … 18 s
    /// healing, the safe time ends between the 19th and 20th ticks.
    /// </summary>
    [Fact]
    public void LocketHealsItsHolderThenHurtsPastTheSafeTimeUntilLetGo()
    {
        var me = Boot.Level();
        var hud = ItemInfoUI.instance;
        me.playerHealth.health = 10;
        // Clears the recorded overlay draws so that the emptiness check after the healing phase
        // sees only what the locket drew.
        GUI.Textures.Clear();
        Host.Grab(me, Host.Loot("Valuable SCP-427", me.transform.position + Vector3.forward));
        // 18.5 s lands half a second past the 19th tick at 18 s, away from the frame where a tick
        // fires.
        EngineLoop.Run(18.5f);
        // A tick a second from the grab: 19 ticks of 3.
        Assert.Equal(67, me.playerHealth.health);
        Assert.Equal("SCP-427", hud.messageCurrent);
        // No overlay during the safe time; the red screen appears only once hurting starts.
        Assert.Empty(GUI.Textures);
        EngineLoop.Run(3f);
        // The 20th to 22nd ticks hurt 6 each.
        Assert.Equal(49, me.playerHealth.health);
        Assert.Equal("SCP-427: your skin is crawling. LET GO.", hud.messageCurrent);
        // The reddened screen, pulsing at full strength.
        Assert.Contains(GUI.Textures, t => t.color.a is > 0.5f and < 0.85f);
        // Letting go stops the damage at once: three more seconds, which would hold three more
        // ticks of 6, leave health at 49.
        Host.Release(me);
        EngineLoop.Run(3f);
        Assert.Equal(49, me.playerHealth.health);
    }

    /// <summary>
    /// The bear is never held in the first half; lying within 0.5 m of the death head is enough.
    /// The two Run calls bracket the revive between 2.4 and 3.1 s, and health comes back full at
    /// 100.
    /// </summary>
    [Fact]
    public void BearKeptAtADeadPlayersHeadRevivesThemOncePerLevel()
    {
        var me = Boot.Level(2);
        var hud = ItemInfoUI.instance;
        var other = GameDirector.instance.PlayerList[1];
        // 200 damage kills the second player, leaving the death head that the bear is placed
        // beside.
        other.playerHealth.Hurt(200, false);
        var bear = Host.Loot("Valuable SCP-2295", other.playerDeathHead.transform.position + Vector3.right * 0.5f);
        EngineLoop.Run(2.4f);
        Assert.True(other.isDisabled);
        EngineLoop.Run(0.7f);
        Assert.False(other.isDisabled);
        Assert.Equal(100, other.playerHealth.health);
        Assert.Equal("SCP-2295 stitched Player2 back together. It's out of stuffing.", hud.messageCurrent);

        // Dead again: neither keeping it there nor using it there works a second time this level.
        other.playerHealth.Hurt(200, false);
        // Placed right on the head this time, closer than the first revive needed, so distance is
        // not what stops it.
        bear.transform.position = other.playerDeathHead.transform.position;
        EngineLoop.Run(4f);
        // Use while held is tried after 4 s of lying there has already failed; the HUD then
        // reports the once-per-level limit.
        Host.Grab(me, bear);
        Host.PressUse();
        Assert.True(other.isDisabled);
        Assert.Equal("SCP-2295 is out of stuffing.", hud.messageCurrent);
    }

    /// <summary>
    /// A use from 3 m away does nothing for the dead player; the same use at the head revives
    /// without the 2–3 s wait, after only the 0.6 s run between the presses.
    /// </summary>
    [Fact]
    public void BearUsedAtADeadPlayersHeadRevivesThemAtOnce()
    {
        var me = Boot.Level(2);
        var other = GameDirector.instance.PlayerList[1];
        other.playerHealth.Hurt(200, false);
        var bear = Host.Loot("Valuable SCP-2295", me.transform.position + Vector3.forward * 3f);
        Host.Grab(me, bear);
        Host.PressUse();
        Assert.True(other.isDisabled);
        bear.transform.position = other.playerDeathHead.transform.position;
        EngineLoop.Run(0.6f);
        Host.PressUse();
        Assert.False(other.isDisabled);
    }

    /// <summary>
    /// Each of three reads is bracketed: the caught disease's message must not have been added by
    /// 2.8 s and must appear once by 3.1 s. Counting occurrences rather than checking the last
    /// message lets the same disease come up on more than one read.
    /// </summary>
    [Fact]
    public void BookGivesItsReaderADiseaseAfterTheOnsetAndFallsApartAfterThreeReads()
    {
        var me = Boot.Level();
        var hud = ItemInfoUI.instance;
        var book = Host.Item("Item SCP 1025", me.transform.position + Vector3.forward);
        for (int i = 0; i < 3; i++)
        {
            // Unity's bool conversion on the GameObject: true while the book still exists.
            Assert.True(book);
            Host.Grab(me, book);
            Host.PressUse();
            Assert.StartsWith("You read about ", hud.messageCurrent);
            // Drops the 15 characters of "You read about " and the last three characters, leaving
            // the disease name that the onset message shows after "SCP-1025: ".
            string caught = "SCP-1025: " + hud.messageCurrent[15..^3];
            int before = hud.messages.Count(m => m == caught);
            EngineLoop.Run(2.8f);
            Assert.Equal(before, hud.messages.Count(m => m == caught));   // not before the onset
            EngineLoop.Run(0.3f);
            Assert.Equal(before + 1, hud.messages.Count(m => m == caught));
        }
        // Half a second after the third onset the book no longer exists.
        EngineLoop.Run(0.5f);
        Assert.False(book);
    }

    /// <summary>
    /// Resources.FindObjectsOfTypeAll also returns inactive objects, which is why the stun check at
    /// index 0 tests activeSelf itself.
    /// </summary>
    private static Transform Spawned(string name) => Resources.FindObjectsOfTypeAll<Transform>().FirstOrDefault(t => t.name == name);

    /// <summary>
    /// Each array index is the disease number passed to UsedRPC, so the order of the checks must
    /// match the book's disease numbering. All diseases land on the same reader in turn, and the
    /// test clears nothing between rounds; 3.1 s is past the 2.8–3.1 s onset bracketed in the
    /// reading test.
    /// </summary>
    [Fact]
    public void EachDiseaseDoesItsThing()
    {
        var me = Boot.Level(2);
        var other = GameDirector.instance.PlayerList[1];
        // One metre beside the reader, inside the reach of the shockwave checked at index 1.
        other.transform.position = me.transform.position + Vector3.right;
        var hud = ItemInfoUI.instance;
        var pc = PlayerController.instance;
        var book = Host.Item("Item SCP 1025", me.transform.position + Vector3.forward);
        Host.Grab(me, book);
        // Two checks advance time themselves: index 2 waits 2 s more for the sneeze to drop what
        // is held, and index 12 measures how much the upward velocity grows over one second.
        Func<bool>[] effect =
        [
            () => Spawned("Stun Explosion(Clone)") is { gameObject.activeSelf: true },
            () => other.isTumbling,   // the shockwave reaches the one beside the reader
            () => { EngineLoop.Run(2f); return hud.messageCurrent == "ACHOO!" && !me.physGrabber.grabbedPhysGrabObject; },
            () => me.isTumbling && me.tumble.tumbleOverrideTimer > 5f,
            () => pc.overrideVoicePitch == 1.75f,
            () => pc.overrideVoicePitch == 0.6f,
            () => pc.overrideLookSpeedMultiplier == 0.35f,
            () => pc.antiGravityTimer > 14f,
            () => pc.featherTimer > 19f,
            () => pc.overrideSpeedMultiplier == 0.6f,
            () => pc.overrideSpeedMultiplier == 1.35f,
            () => GUI.Textures.Contains((Texture2D.whiteTexture, new Color(1, 1, 1, 0.97f))),
            () => { float vy = pc.rb.linearVelocity.y; EngineLoop.Run(1f); return pc.rb.linearVelocity.y - vy > 3f; },
            () => me.playerHealth.health == 60,
        ];
        for (int i = 0; i < effect.Length; i++)
        {
            // The host rolled disease i for this reader.
            book.GetComponent<Book>().UsedRPC(me.photonView.ViewID, i, false);
            EngineLoop.Run(3.1f);
            Assert.True(effect[i](), "disease " + i);
        }
    }

    /// <summary>
    /// The tip is a fixed local point on the brush, and the book sits 5 cm past it. Before any grab
    /// the book survives 0.5 s; after one grab and release it is gone within 0.3 s, so the erasing
    /// stays on after letting go. A book 0.4 m out survives, so the reach ends between 0.05 and 0.4
    /// m.
    /// </summary>
    [Fact]
    public void ToothbrushOnceGrabbedErasesWhatTouchesItsTip()
    {
        var me = Boot.Level();
        var brush = Host.Loot("Valuable SCP-063", Room2);
        var tip = brush.transform.TransformPoint(new Vector3(0f, 0.034f, 0.12f));
        var book = Host.Item("Item SCP 1025", tip + Vector3.forward * 0.05f);
        EngineLoop.Run(0.5f);
        Assert.True(book);
        Host.Grab(me, brush);
        Host.Release(me);
        EngineLoop.Run(0.3f);
        Assert.False(book);
        // Beyond the touch range nothing goes.
        var far = Host.Item("Item SCP 1025", tip + Vector3.forward * 0.4f);
        EngineLoop.Run(1.5f);
        Assert.True(far);
    }

    /// <summary>
    /// At 40 health the player counts as hurt, yet after 4.8 s beside them the soup is not full:
    /// the first use leaves 40. Filled by the press 0.6 s later, a drink heals 30. After drinking,
    /// 40 s is still inside the cooldown and 65.5 s is past it, and the player at 70 is still hurt
    /// for the refill.
    /// </summary>
    [Fact]
    public void SoupFillsNearAHurtPlayerAndHealsWhoDrinksIt()
    {
        var me = Boot.Level();
        me.playerHealth.health = 40;
        var soup = Host.Loot("Valuable SCP-348", me.transform.position + Vector3.forward);
        EngineLoop.Run(4.8f);
        Host.Grab(me, soup);
        Host.PressUse();
        Assert.Equal(40, me.playerHealth.health);
        EngineLoop.Run(0.6f);
        Host.PressUse();
        Assert.Equal(70, me.playerHealth.health);
        Assert.Equal("It tastes just like I remember.", me.lastChatMessage);

        // It fills again only after the cooldown.
        EngineLoop.Run(40f);
        Host.PressUse();
        Assert.Equal(70, me.playerHealth.health);
        EngineLoop.Run(25.5f);
        Host.PressUse();
        Assert.Equal(100, me.playerHealth.health);
    }

    /// <summary>
    /// All three players start at 50. Over 4.5 s the holder gains 10 and the player in sight gains
    /// half as much, while the player 2 m to the side, behind the television, gains nothing.
    /// </summary>
    [Fact]
    public void JellyHealsItsHolderAndHurtPlayersNearInSight()
    {
        var me = Boot.Level(3);
        var near = GameDirector.instance.PlayerList[1];
        var hidden = GameDirector.instance.PlayerList[2];
        foreach (var p in GameDirector.instance.PlayerList) p.playerHealth.health = 50;
        hidden.transform.position = me.transform.position + Vector3.right * 2f;
        // A television set down between the jelly and the hidden player.
        Valuables.SpawnValuable(new PrefabRef("Valuables/04 Big/Valuable Manor Television"), me.transform.position + new Vector3(1f, 0f, 0.25f), Quaternion.identity);
        Host.Grab(me, Host.Loot("Valuable SCP-999", me.transform.position + Vector3.forward * 0.5f));
        EngineLoop.Run(4.5f);
        Assert.Equal(60, me.playerHealth.health);
        Assert.Equal(55, near.playerHealth.health);
        Assert.Equal(50, hidden.playerHealth.health);
    }

    /// <summary>
    /// The giggle comes between 7.5 and 8.5 s of holding, spoken as the holder's chat message. The
    /// monster at 10 m investigates and the one at 14 m does not, so the sound's reach lies between
    /// the two.
    /// </summary>
    [Fact]
    public void JellyGigglesInItsHoldersVoiceAndMonstersComeToLook()
    {
        var me = Boot.Level();
        me.playerHealth.health = 50;
        var heard = Host.Monster(me.transform.position + Vector3.right * 10f).GetComponent<EnemyStateInvestigate>();
        var deaf = Host.Monster(me.transform.position + Vector3.right * 14f).GetComponent<EnemyStateInvestigate>();
        Host.Grab(me, Host.Loot("Valuable SCP-999", me.transform.position + Vector3.forward));
        EngineLoop.Run(7.5f);
        Assert.Null(me.lastChatMessage);
        EngineLoop.Run(1f);
        Assert.Contains(me.lastChatMessage, new[] { "hehe", "haha", "hehehe", "ha ha ha", "hee hee" });
        Assert.True(heard.onInvestigateTriggered);
        Assert.False(deaf.onInvestigateTriggered);
    }

    /// <summary>
    /// Left unheld 4 m along +x from a player at 50 health, the jelly stays still for 2.9 s; by 3.1
    /// s it moves at (−1.4, 2.6, 0), toward the player along x and upward, with nothing along z.
    /// </summary>
    [Fact]
    public void JellyLeftAloneHopsTowardAHurtPlayer()
    {
        var me = Boot.Level();
        me.transform.position = Room2;
        me.playerHealth.health = 50;
        var jelly = Host.Loot("Valuable SCP-999", Room2 + Vector3.right * 4f);
        EngineLoop.Run(2.9f);
        Assert.Equal(Vector3.zero, jelly.GetComponent<Rigidbody>().linearVelocity);
        EngineLoop.Run(0.2f);
        Assert.Equal(new Vector3(-1.4f, 2.6f, 0f), jelly.GetComponent<Rigidbody>().linearVelocity);
    }
}
