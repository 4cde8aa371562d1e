/*
 * Runs three item prefabs through the plug-in inside the stub engine. Each test builds a fresh
 * level with Boot.Level, spawns the item with Host.Item, then grabs, throws or uses it. It
 * advances time with EngineLoop.Step or EngineLoop.Run and asserts on velocity, health and the
 * controller's speed multiplier. Throw sets the ball's speed at release; Bounce fakes a rebound by
 * writing the outgoing velocity and sending one collision enter whose relative speed is the hit
 * speed. Settings a test changes are put back in finally, since every test shares the one plug-in
 * that Boot loads once.
 */
using UnityEngine;
using Xunit;

namespace SCPItems.Tests;

public class BallColaPillTests
{
    /// <summary>The ball grabbed and let go of at <paramref name="speed"/> m/s along +x.</summary>
    private static Rigidbody Throw(PlayerAvatar player, GameObject ball, float speed)
    {
        // The velocity is set between Grab and Release, so the ball leaves the hand at the speed
        // the test picks: 3 m/s leaves a plain ball, while 8 or 10 m/s makes an active one.
        Host.Grab(player, ball);
        var rb = ball.GetComponent<Rigidbody>();
        rb.linearVelocity = new Vector3(speed, 0f, 0f);
        Host.Release(player);
        return rb;
    }

    /// <summary>The ball, now leaving at <paramref name="leave"/> m/s, hits <paramref name="what"/> at <paramref name="hit"/> m/s.</summary>
    private static void Bounce(GameObject ball, Collider what, float hit, float leave = 7f)
    {
        // No physics bounce is simulated: the rebound is written straight onto the velocity as
        // leave m/s along -x. The collision below then reports hit as its relative speed, so the
        // two speeds can be chosen apart.
        ball.GetComponent<Rigidbody>().linearVelocity = new Vector3(-leave, 0f, 0f);
        // The contact sits at the ball's own position, with a normal pointing along -x, back the
        // way the ball came.
        Physics.SendCollisionEnter(ball, new Collision(what, new Vector3(hit, 0f, 0f),
            new ContactPoint(ball.transform.position, Vector3.left)));
        // The asserts that follow each Bounce read health and velocity only after this one engine
        // step.
        EngineLoop.Step();
    }

    [Fact]
    public void BallThrownHardBouncesFasterAndHurtsAndStunsMonsters()
    {
        var player = Boot.Level();
        var ball = Host.Item("Item SCP 018", new Vector3(10f, 1f, 0f));
        var monster = Host.Monster(new Vector3(12f, 0f, 3f)).GetComponent<Collider>();
        var health = monster.GetComponent<EnemyHealth>();
        var rb = Throw(player, ball, 8f);

        // Hit at 12, leaving at 7: max(7, 10.8) × 1.25 = 13.5; the hurt is 12 × 3.
        Bounce(ball, monster, 12f);
        // With a hurt of 12 × 3 = 36, the 64 left means the monster began at 100.
        Assert.Equal(64, health.health);
        Assert.Equal(13.5f, rb.linearVelocity.magnitude, 3);
        // 12 m/s stays under the 15 m/s stun line that the later bounce crosses.
        Assert.False(monster.GetComponent<EnemyStateStunned>().stunned);

        // Within 0.3 s the same monster is not hurt again.
        Bounce(ball, monster, 12f);
        Assert.Equal(64, health.health);

        // Above 15 m/s it stuns; the speed stops at MaxSpeed: 27 × 1.25 → 30.
        EngineLoop.Run(0.4f);
        // Hit at 20, leaving at 27: max(27, 20 × 0.9 = 18) = 27, and 27 × 1.25 = 33.75, held to
        // 30. The hurt is 20 × 3 = 60.
        Bounce(ball, monster, 20f, 27f);
        // 64 − 60 = 4.
        Assert.Equal(4, health.health);
        Assert.True(monster.GetComponent<EnemyStateStunned>().stunned);
        Assert.Equal(30f, rb.linearVelocity.magnitude, 3);
    }

    [Fact]
    public void BallHurtsPlayersFromEightMetresASecondUnlessTurnedOff()
    {
        var player = Boot.Level();
        var ball = Host.Item("Item SCP 018", new Vector3(2f, 1f, -2f));
        var body = player.GetComponent<Collider>();
        Throw(player, ball, 8f);

        // A 10 m/s hit costs the player 10, taking a fresh 100 down to 90.
        Bounce(ball, body, 10f);
        Assert.Equal(90, player.playerHealth.health);
        EngineLoop.Run(0.4f);
        // 7 m/s is under the 8 m/s line, so health stays at 90.
        Bounce(ball, body, 7f);
        Assert.Equal(90, player.playerHealth.health);

        // Every test reads the same setting, so the switch goes back on in finally even if an
        // assert fails.
        Plugin.BallHurtsPlayers.Value = false;
        try
        {
            EngineLoop.Run(0.4f);
            // With the switch on, this 12 m/s hit would hurt.
            Bounce(ball, body, 12f);
            Assert.Equal(90, player.playerHealth.health);
        }
        finally { Plugin.BallHurtsPlayers.Value = true; }
    }

    [Fact]
    public void BallTossedGentlyStaysAPlainBall()
    {
        var player = Boot.Level();
        var ball = Host.Item("Item SCP 018", new Vector3(2f, 1f, -2f));
        var rb = Throw(player, ball, 3f);
        // Even a 12 m/s hit on the player does nothing when the ball was thrown at 3 m/s.
        Bounce(ball, player.GetComponent<Collider>(), 12f);
        Assert.Equal(100, player.playerHealth.health);
        // 7 is the leave speed Bounce wrote, left untouched: there is no × 1.25.
        Assert.Equal(7f, rb.linearVelocity.magnitude, 3);
    }

    [Fact]
    public void BallCalmsDownWhenItsSecondsRunOut()
    {
        var player = Boot.Level();
        var ball = Host.Item("Item SCP 018", new Vector3(2f, 1f, -2f));
        var rb = Throw(player, ball, 10f);
        // At 9.9 s the ball still keeps its 10 m/s throw speed.
        EngineLoop.Run(9.9f);
        Assert.Equal(10f, rb.linearVelocity.magnitude, 3);
        // Another 0.2 s carries the run past 10 s after the throw.
        EngineLoop.Run(0.2f);
        // It keeps 30 % of its speed, and a bounce now neither speeds it up nor hurts.
        Assert.Equal(3f, rb.linearVelocity.magnitude, 3);
        Bounce(ball, player.GetComponent<Collider>(), 12f);
        Assert.Equal(100, player.playerHealth.health);
        // 7 is Bounce's leave speed, unchanged.
        Assert.Equal(7f, rb.linearVelocity.magnitude, 3);
    }

    [Fact]
    public void BallBounceAimsAtAMonsterInSight()
    {
        var player = Boot.Level();
        var ball = Host.Item("Item SCP 018", new Vector3(10f, 1f, 0f));
        var monster = Host.Monster(new Vector3(6f, 0.5f, 3f)).CenterTransform;
        // The level's east wall, found among the LevelGenerator object's direct children.
        var wall = LevelGenerator.Instance.transform.Find("Wall East").GetComponent<Collider>();
        Throw(player, ball, 8f);
        // With the chance at 1, every bounce aims at the monster; the default of 0.15 is restored
        // in finally.
        Plugin.BallTargetChance.Value = 1f;
        try { Bounce(ball, wall, 12f); }
        finally { Plugin.BallTargetChance.Value = 0.15f; }
        var v = ball.GetComponent<Rigidbody>().linearVelocity;
        // The new velocity must point within 10° of the line from the ball to the monster's
        // centre; the vector is printed if the assert fails.
        Assert.True(Vector3.Angle(v, monster.transform.position - ball.transform.position) < 10f, v.ToString());
    }

    [Fact]
    public void ColaDrinkSpeedsUpFillsStaminaDrainsHealthUntilTimeRunsOut()
    {
        var player = Boot.Level();
        var controller = PlayerController.instance;
        var cola = Host.Item("Item SCP 207", new Vector3(1f, 1f, -2f));
        Host.Grab(player, cola);
        // Energy is run low first so that the refill to EnergyStart shows.
        controller.EnergyCurrent = 5f;
        Host.PressUse();
        EngineLoop.Step();

        // The bottle loses 25 per drink, and the fourth drink empties it, as the stacking test
        // shows.
        Assert.Equal(75f, cola.GetComponent<ItemBattery>().batteryLife, 3);
        // Each stack adds 0.12: one stack gives 1.12 and four give 1.48.
        Assert.Equal(1.12f, controller.overrideSpeedMultiplier, 3);
        Assert.Equal(controller.EnergyStart, controller.EnergyCurrent);
        // 0.5 a second, paid every 4 s: 22 payments of 2 before the 90 s run out.
        EngineLoop.Run(89f);
        // Payments land at 4, 8, … 88 s, and 100 − 22 × 2 = 56.
        Assert.Equal(56, player.playerHealth.health);
        EngineLoop.Run(5f);
        // No payment lands after the 90 s are up, so health stays at 56 and the speed is back to
        // 1.
        Assert.Equal(56, player.playerHealth.health);
        Assert.Equal(1f, controller.overrideSpeedMultiplier);
    }

    [Fact]
    public void ColaStacksToFourAndTheLastDrinkDestroysTheBottle()
    {
        var player = Boot.Level();
        var controller = PlayerController.instance;
        var cola = Host.Item("Item SCP 207", new Vector3(1f, 1f, -2f));
        var battery = cola.GetComponent<ItemBattery>();
        Host.Grab(player, cola);
        Host.PressUse();
        // A press inside the 3 s cooldown is no drink.
        Host.PressUse();
        Assert.Equal(75f, battery.batteryLife, 3);
        // Three more drinks, each 3 s apart to clear the cooldown, make four in all.
        for (var i = 0; i < 3; i++)
        {
            EngineLoop.Run(3f);
            Host.PressUse();
        }
        // After 0.3 s the bottle is destroyed, so the bool test on it gives false.
        EngineLoop.Run(0.3f);
        Assert.False(cola);
        Assert.Equal(1.48f, controller.overrideSpeedMultiplier, 3);
        // Four stacks drain 2 a second: the next 4 s cost 8.
        EngineLoop.Run(4f);
        var health = player.playerHealth.health;
        EngineLoop.Run(4f);
        // 2 a second × 4 s = 8.
        Assert.Equal(health - 8, player.playerHealth.health);

        // A fifth drink from a new bottle stays at four stacks.
        var second = Host.Item("Item SCP 207", new Vector3(1f, 1f, -2f));
        Host.Grab(player, second);
        Host.PressUse();
        // The new bottle lost 25, so the drink counted, yet the multiplier stays at the four-stack
        // 1.48.
        Assert.Equal(75f, second.GetComponent<ItemBattery>().batteryLife, 3);
        Assert.Equal(1.48f, controller.overrideSpeedMultiplier, 3);
    }

    [Fact]
    public void PillHealsToFullCuresTheColaAndIsGone()
    {
        var player = Boot.Level();
        var controller = PlayerController.instance;
        var cola = Host.Item("Item SCP 207", new Vector3(1f, 1f, -2f));
        Host.Grab(player, cola);
        Host.PressUse();
        EngineLoop.Step();
        Assert.Equal(1.12f, controller.overrideSpeedMultiplier, 3);

        // Health is dropped to 40 so that the heal to full shows.
        player.playerHealth.health = 40;
        var pill = Host.Item("Item SCP 500", new Vector3(1f, 1f, -2f));
        Host.Grab(player, pill);
        Host.PressUse();
        EngineLoop.Run(0.3f);
        Assert.Equal(100, player.playerHealth.health);
        // The cola's speed boost ends with the pill.
        Assert.Equal(1f, controller.overrideSpeedMultiplier);
        Assert.False(pill);
        // Only the pill is used up; the cola bottle, drunk once, remains.
        Assert.True(cola);
    }
}
