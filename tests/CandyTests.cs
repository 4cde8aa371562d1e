/*
 * Tests the candy bowl and the candies the plug-in registers. Each test builds a fresh level with
 * Boot.Level and spawns a bowl or candies as loot with Host.Loot. It drives them by grabbing, the
 * use key and EngineLoop time, then asserts on health, speed, shielding, spawned objects and the
 * player's hands. Eat places one candy of a given kind a metre from the player and eats it at
 * once. Settings a test changes are restored in finally, because they outlive the test.
 */
using System.Linq;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

namespace SCPItems.Tests;

public class CandyTests
{
    /// <summary>
    /// Every live CandyValuable in the scene, searched again on each call so that newly spawned
    /// candies count.
    /// </summary>
    private static CandyValuable[] Candies() => Object.FindObjectsOfType<CandyValuable>();

    /// <summary>A candy of that kind, grabbed by the player, eaten with the use key.</summary>
    private static GameObject Eat(PlayerAvatar p, string kind)
    {
        // The kind is appended to the prefab name, and the candy appears 1 m along +z from the
        // player.
        GameObject candy = Host.Loot("Valuable SCP-330 Candy " + kind, p.transform.position + Vector3.forward);
        Host.Grab(p, candy);
        Host.PressUse();
        return candy;
    }

    [Fact]
    public void BowlFillsItselfAndHoldsCandiesUntilGrabbed()
    {
        PlayerAvatar p = Boot.Level();
        // The bowl appears among REPOLib's valuables under CandyValuables.BowlName.
        Assert.Contains(Valuables.AllValuables, v => v.PrefabName == CandyValuables.BowlName);
        GameObject bowl = Host.Loot(CandyValuables.BowlName, new Vector3(10f, 0f, 0f));
        // Two seconds give the bowl time to fill itself.
        EngineLoop.Run(2f);
        var candies = Candies();
        // 4 to 6 are the BowlCandiesMin and BowlCandiesMax values that the next test restores.
        Assert.InRange(candies.Length, 4, 6);
        // Candies resting in the bowl are kinematic.
        Assert.All(candies, c => Assert.True(c.GetComponent<Rigidbody>().isKinematic));

        // Carried off, the candies go with it; a grabbed one is let go for good.
        Host.Grab(p, candies[0].gameObject);
        // The bowl moves from x = 10 to x = 13 while one candy is held.
        bowl.transform.position += Vector3.right * 3f;
        EngineLoop.Step();
        Assert.False(candies[0].GetComponent<Rigidbody>().isKinematic);
        Assert.True(candies[0].transform.position.x < 11f);
        // The other candies end within 0.2 of the bowl's new x of 13, while the held one stays
        // below 11.
        Assert.All(candies.Skip(1), c => Assert.InRange(c.transform.position.x, 12.8f, 13.2f));
    }

    [Fact]
    public void BowlHoldsMinimumWhenMaximumIsBelowItAndAllPinkAtChanceOne()
    {
        Boot.Level();
        try
        {
            Plugin.BowlCandiesMin.Value = 5;
            // A maximum below the minimum gives exactly the minimum, 5.
            Plugin.BowlCandiesMax.Value = 3;
            // A chance of 1 makes every candy pink.
            Plugin.BowlPinkChance.Value = 1f;
            Host.Loot(CandyValuables.BowlName, new Vector3(10f, 0f, 0f));
            EngineLoop.Run(2f);
            Assert.Equal(5, Candies().Length);
            Assert.All(Candies(), c => Assert.Equal(Candy.Pink, c.kind));
        }
        finally
        {
            // The defaults 4, 6 and 0.05 go back for later tests.
            Plugin.BowlCandiesMin.Value = 4;
            Plugin.BowlCandiesMax.Value = 6;
            Plugin.BowlPinkChance.Value = 0.05f;
        }
    }

    [Fact]
    public void RainbowCandyHealsAtOnceAndOverTimeSpeedsAndShields()
    {
        PlayerAvatar p = Boot.Level();
        var ui = ItemInfoUI.instance;
        p.playerHealth.health = 20;
        GameObject candy = Eat(p, "Rainbow");
        // 20 + 30 = 50 at once.
        Assert.Equal(50, p.playerHealth.health);
        Assert.False(candy);
        Assert.Equal("SCP-330 rainbow: a bit of everything", ui.messageCurrent);
        Assert.Equal(1.4f, PlayerController.instance.overrideSpeedMultiplier);
        // This 10 hurt is blocked while the shield lasts.
        p.playerHealth.Hurt(10, false);
        Assert.Equal(50, p.playerHealth.health);

        // 21 s outlasts the 20 s heal.
        EngineLoop.Run(21f);
        // Green: 40 over 20 s, 5 a tick.
        Assert.Equal(90, p.playerHealth.health);
        // Speed and shield have both ended, so the next 10 hurt lands: 90 goes to 80.
        Assert.Equal(1f, PlayerController.instance.overrideSpeedMultiplier);
        p.playerHealth.Hurt(10, false);
        Assert.Equal(80, p.playerHealth.health);
    }

    [Fact]
    public void PinkCandyKillsTheEaterAndHurtsThoseNear()
    {
        PlayerAvatar p = Boot.Level(2);
        PlayerAvatar other = GameDirector.instance.PlayerList.First(a => a != p);
        // The second player stands half a metre from the eater.
        other.transform.position = p.transform.position + Vector3.right * 0.5f;
        // The monster stands half a metre left of the eater's vision point.
        var health = Host.Monster(p.PlayerVisionTarget.VisionTransform.position + Vector3.left * 0.5f).GetComponent<EnemyHealth>();
        // At 500 health it survives, so its loss of 180 can be read.
        health.health = 500;
        Eat(p, "Pink");
        // The eater is not dead right away but dies within 1.3 s.
        Assert.False(p.deadSet);
        EngineLoop.Run(1.3f);
        Assert.True(p.deadSet);
        Assert.Equal(0, p.playerHealth.health);
        // A fresh player's 100, less 60.
        Assert.Equal(40, other.playerHealth.health);
        Assert.Equal(320, health.health);
    }

    [Fact]
    public void ThirdCandyCostsHealthAndHandsUntilTheNextLevel()
    {
        PlayerAvatar p = Boot.Level();
        var aim = Object.FindObjectOfType<Aim>();
        // Two reds bring 50 up to 100; the third takes 25 off.
        p.playerHealth.health = 50;
        Eat(p, "Red");
        Eat(p, "Red");
        Assert.Equal(100, p.playerHealth.health);
        Eat(p, "Red");
        Assert.Equal(75, p.playerHealth.health);

        // Two arms thrown off, wearing the player's own arm meshes.
        var arms = Object.FindObjectsOfType<SeveredArm>();
        // Each severed arm is a valuable worth 100 to 300.
        Assert.Equal(2, arms.Length);
        Assert.All(arms, a => Assert.InRange(a.GetComponent<ValuableObject>().dollarValueCurrent, 100f, 300f));
        // The arm flying toward −x wears the mesh of the player's arm renderer 0.
        Assert.Equal(CandyEffects.ArmRenderer(p, 0).GetComponent<MeshFilter>().sharedMesh,
            arms.Single(a => a.GetComponent<Rigidbody>().linearVelocity.x < 0).transform.Find("SL Model").GetComponent<MeshFilter>().sharedMesh);
        // The player's own arm renderer 1 is hidden.
        Assert.False(CandyEffects.ArmRenderer(p, 1).enabled);
        Assert.True(p.flashlightController.hideFlashlight);
        aim.SetState(Aim.State.Grab);
        // The grab state is refused, and aiming stays at Default.
        Assert.Equal(Aim.State.Default, aim.currentState);
        GameObject candy = Host.Loot("Valuable SCP-330 Candy Red", p.transform.position + Vector3.forward);
        Host.Grab(p, candy);
        // A grab does not take hold either.
        Assert.False(candy.GetComponent<PhysGrabObject>().grabbed);

        // A new level ends the effect.
        GameHost.GenerateLevel(1);
        EngineLoop.Run(1f);
        Assert.False(p.flashlightController.hideFlashlight);
        Assert.True(CandyEffects.ArmRenderer(p, 1).enabled);
        aim.SetState(Aim.State.Grab);
        Assert.Equal(Aim.State.Grab, aim.currentState);
        Host.Grab(p, candy);
        Assert.True(candy.GetComponent<PhysGrabObject>().grabbed);
    }

    [Fact]
    public void StartWithItemsSpawnsOneOfEachShopItemAtTheLevelStart()
    {
        try
        {
            // Switched on before Boot.Level, since the items appear at the level start.
            Plugin.StartWithItems.Value = true;
            Boot.Level();
            var spawned = Object.FindObjectsOfType<ItemAttributes>().Select(i => i.item.name).ToList();
            // 19 different shop items, the jailbird among them.
            Assert.Equal(19, spawned.Distinct().Count());
            Assert.Contains("Item Jailbird", spawned);
        }
        finally
        {
            Plugin.StartWithItems.Value = false;
        }
    }

    [Fact]
    public void SpawnSwitchesPlaceAFullBowlAheadAndTestLootAround()
    {
        try
        {
            Plugin.SpawnBowlAtStart.Value = Plugin.SpawnLootAtStart.Value = true;
            PlayerAvatar p = Boot.Level();
            Vector3 at = p.transform.position;
            EngineLoop.Run(6f);
            BowlValuable bowl = Object.FindObjectOfType<BowlValuable>();
            // The bowl stands 1.2 m ahead of the player's start and 0.3 m up, within 1 cm.
            Assert.True(Vector3.Distance(at + p.transform.forward * 1.2f + Vector3.up * 0.3f, bowl.transform.position) < 0.01f);
            Assert.InRange(Candies().Length, 4, 6);
            // Each Build.TestLoot prefab has a valuable 2.5 m ± 0.1 from the start.
            foreach (PrefabRef loot in Build.TestLoot)
                Assert.Contains(Object.FindObjectsOfType<ValuableObject>(), v => v.name.StartsWith(loot.PrefabName)
                    && Mathf.Abs(Vector3.Distance(at, v.transform.position) - 2.5f) < 0.1f);
        }
        finally
        {
            // Both switches are turned off again for later tests.
            Plugin.SpawnBowlAtStart.Value = Plugin.SpawnLootAtStart.Value = false;
        }
    }
}
