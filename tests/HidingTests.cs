// SCP-268 (the cap) and SCP-1499 (the gas mask): a player leaves the monsters' notice.
using System.Linq;
using UnityEngine;
using Xunit;

namespace SCPItems.Tests;

public class HidingTests
{
    /// <summary>The level's monster, its body 1 m up and 6 m from the player, given a duck's states,
    /// a hunter's investigation and a grabbable body.</summary>
    private static GameObject Monster(PlayerAvatar near)
    {
        var body = Host.Monster(near.transform.position + new Vector3(6f, 1f, 0f)).gameObject;
        body.AddComponent<EnemyDuck>();
        body.AddComponent<EnemyHunter>();
        body.AddComponent<PhysGrabObject>();
        EngineLoop.Step();
        return body;
    }

    private static bool BodyShown(PlayerAvatar p) =>
        p.playerAvatarVisuals.GetComponentsInChildren<Renderer>(true).All(r => r.enabled);

    private static bool RoomStands() => Object.FindObjectsOfType<Transform>().Any(t => t.name == "SCP-1499 Room");

    private static bool Hidden(PlayerAvatar p) => EnemyDirector.instance.debugNoVision.Contains(p.steamID);

    /// <summary>Grabs the cap and presses use on it.</summary>
    private static void Wear(PlayerAvatar p, GameObject cap)
    {
        Host.Grab(p, cap);
        Host.PressUse();
    }

    [Fact]
    public void CapHidesWearerFromMonstersUntilItsTimeRunsOut()
    {
        var me = Boot.Level();
        var monster = Monster(me);
        var enemy = monster.GetComponent<Enemy>();
        var duck = monster.GetComponent<EnemyDuck>();
        var hunter = monster.GetComponent<EnemyHunter>();
        duck.playerTarget = me;
        duck.currentState = EnemyDuck.State.WaterAttack;
        hunter.investigatePoint = me.PlayerVisionTarget.VisionTransform.position;
        EngineLoop.Step();
        Assert.Equal(me, enemy.TargetPlayerAvatar);
        Assert.True(hunter.investigatePointHasTransform);

        var cap = Host.Item("Item SCP 268", me.transform.position + Vector3.forward);
        Wear(me, cap);
        EngineLoop.Run(2f);
        // Still in the monster's sight, 2 s on (past the 1 s chase hold): not found.
        Assert.True(Hidden(me));
        Assert.Null(enemy.TargetPlayerAvatar);
        Assert.Equal(0, enemy.Vision.VisionsTriggered[me.photonView.ViewID]);
        Assert.False(hunter.investigatePointHasTransform);
        Assert.Equal(EnemyDuck.State.Detransform, duck.currentState);
        Assert.False(BodyShown(me));
        Assert.True(me.flashlightController.hideFlashlight);
        Assert.False(me.worldSpaceUIPlayerName.gameObject.activeSelf);
        Assert.Equal(100f - 100f / 3f, cap.GetComponent<ItemBattery>().batteryLife, 2);

        // Seconds is 120 here: the tests' settings file asks for 200, past its range.
        EngineLoop.Run(117f, 1f);
        Assert.True(Hidden(me));
        EngineLoop.Run(1.5f, 0.1f);
        Assert.False(Hidden(me));
        Assert.Equal(me, enemy.TargetPlayerAvatar);
        Assert.True(BodyShown(me));
        Assert.False(me.flashlightController.hideFlashlight);
        Assert.True(me.worldSpaceUIPlayerName.gameObject.activeSelf);
    }

    [Fact]
    public void CapComesOffOnTalkingTouchingAMonsterOrUsingAnItemThenWaitsAndRunsOutOfCharge()
    {
        var me = Boot.Level();
        var monster = Monster(me);
        var ui = ItemInfoUI.instance;
        var cap = Host.Item("Item SCP 268", me.transform.position + Vector3.forward);

        Wear(me, cap);
        Assert.True(Hidden(me));
        me.voiceChat.clipLoudness = 0.1f;
        EngineLoop.Run(0.1f);
        Assert.True(Hidden(me));   // a moment's sound is not talking
        EngineLoop.Run(0.1f);
        me.voiceChat.clipLoudness = 0f;
        Assert.False(Hidden(me));

        // The cooldown: the cap says so and refuses (its hand held off grabbing for 1 s of it).
        EngineLoop.Run(1f);
        Wear(me, cap);
        Assert.Equal("SCP-268: ready in 4s", ui.messageCurrent);
        Assert.False(Hidden(me));
        EngineLoop.Run(5f);

        Wear(me, cap);
        Assert.True(Hidden(me));
        Physics.SendCollisionStay(monster, new Collision(me.GetComponent<Collider>(), Vector3.zero));
        Assert.False(Hidden(me));
        EngineLoop.Run(5f);

        Wear(me, cap);
        Assert.True(Hidden(me));
        var pill = Host.Item("Item SCP 500", me.transform.position + Vector3.forward);
        EngineLoop.Run(1f);
        Host.Grab(me, pill);
        Host.PressUse();
        Assert.False(Hidden(me));
        EngineLoop.Run(5f);

        // Three wears to a charge: it is empty now.
        Assert.Equal(0f, cap.GetComponent<ItemBattery>().batteryLife);
        Wear(me, cap);
        Assert.Equal("SCP-268: needs charging", ui.messageCurrent);
        Assert.False(Hidden(me));
    }

    [Fact]
    public void CapComesOffOnGrabbingAMonsterOrBeingDisabled()
    {
        var me = Boot.Level();
        var monster = Monster(me);
        var cap = Host.Item("Item SCP 268", me.transform.position + Vector3.forward);

        Wear(me, cap);
        Assert.True(Hidden(me));
        EngineLoop.Run(1f);
        Host.Grab(me, monster);
        Assert.False(Hidden(me));
        Host.Release(me);
        EngineLoop.Run(5f);

        Wear(me, cap);
        Assert.True(Hidden(me));
        me.PlayerDeath();
        EngineLoop.Step();
        Assert.False(Hidden(me));
        Assert.True(BodyShown(me));
    }

    [Fact]
    public void MaskTakesThePlayerToTheWhiteRoomAndBackWhereTheyLeft()
    {
        // At 60 frames a second, the frame rate most play at.
        const float frame = 1f / 60f;
        var me = Boot.Level(2);
        Vector3 start = me.transform.position;
        var mask = Host.Item("Item SCP 1499", start + Vector3.forward);
        Host.Grab(me, mask);
        Host.PressUse();
        Assert.True(Hidden(me));
        EngineLoop.Run(1f, frame);
        Assert.Equal(900.15f, me.transform.position.y, 2);
        Assert.False(BodyShown(me));   // what the others see: nothing
        Assert.True(RoomStands());

        EngineLoop.Run(11f, frame);
        Assert.True(me.transform.position.y > 800f);
        Assert.True(Hidden(me));
        EngineLoop.Run(1f, frame);
        Assert.Equal(start + Vector3.up * 0.1f, me.transform.position);
        Assert.False(Hidden(me));
        // ...and stays there: the room does not pull them back.
        EngineLoop.Run(3f, frame);
        Assert.Equal(start + Vector3.up * 0.1f, me.transform.position);
        Assert.True(BodyShown(me));
        Assert.False(RoomStands());
    }
}
