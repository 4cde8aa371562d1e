/*
 * Tests the three machines, SCP-914, SCP-1162 and SCP-294, covering both how a level places them
 * and what each does with what is put into it. Points on a machine come from its private static
 * offset fields, read by reflection, so the tests feed the exact spot the machine code uses. The
 * input loot is a small museum car whose current dollar value is read before and after, and
 * results are checked through the HUD's message list. Tests that change a plug-in setting put it
 * back in finally, since the static settings outlive a level.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using REPOLib.Modules;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace SCPItems.Tests;

public class MachineTests
{
    // A machine's booth, mouth or spout (its own private offsets), as a point in the world.
    private static Vector3 Spot(Component machine, Type type, string field) =>
        machine.transform.TransformPoint((Vector3)type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));

    private static GameObject Valuable(Vector3 at) =>
        Valuables.SpawnValuable(new PrefabRef("Valuables/02 Small/Valuable Museum Car"), at, Quaternion.identity);

    private static float Worth(GameObject go) => go.GetComponent<ValuableObject>().dollarValueCurrent;

    private static System.Collections.Generic.List<string> Shown => ItemInfoUI.instance.messages;

    /// <summary>
    /// Only these three HeldLoot types count, so other held loot in the level does not affect the
    /// placement checks.
    /// </summary>
    private static HeldLoot[] Machines() => Object.FindObjectsOfType<HeldLoot>().Where(m => m is Scp914 or Scp1162 or Scp294).ToArray();

    /// <summary>
    /// The first level and its 2.1 s run let any placement still pending from an earlier test fire
    /// before the setting is turned on. The placement then comes between 1.9 and 2.1 s after the
    /// second level is generated.
    /// </summary>
    [Fact]
    public void LevelGetsAllThreeMachinesAgainstAWallTwoSecondsAfterItIsGenerated()
    {
        Boot.Level();
        EngineLoop.Run(2.1f);  // an earlier level's placement has run out
        Plugin.SpawnLootAtStart.Value = true;
        try
        {
            Boot.Level();
            int log = ManualLogSource.Lines.Count;
            EngineLoop.Run(1.9f);
            Assert.Empty(Machines());
            EngineLoop.Run(0.2f);
            var placed = Machines();
            // The "Valuable " prefix and "(Clone)" suffix are stripped and the names sorted, so
            // one of each is needed whatever order they spawned in.
            Assert.Equal(new[] { "SCP-1162", "SCP-294", "SCP-914" }, placed.Select(m => m.name.Replace("Valuable ", "").Replace("(Clone)", "")).OrderBy(n => n));
            foreach (var m in placed)
            {
                Vector3 at = m.transform.position;
                Assert.InRange(at.x, 15f, 35f);  // not in the truck, start room or extraction
                Assert.InRange(Mathf.Abs(at.z), 4f, 5f);  // against a side wall (inner faces at ±5)
                // On the +z wall the machine must face −z, and on the −z wall +z: forward.z times
                // the opposite of the wall's sign must be nearly 1.
                Assert.True(m.transform.forward.z * -Mathf.Sign(at.z) > 0.99f);  // facing away from it
            }
            foreach (var m in placed)  // each stands clear of the others
                Assert.All(placed.Where(o => o != m), o => Assert.True(Vector3.Distance(m.transform.position, o.transform.position) > 1f));
            // Counts only the log lines written after the second level booted, one per placed
            // machine.
            Assert.Equal(3, ManualLogSource.Lines.Skip(log).Count(l => l.Contains("against a wall")));
        }
        finally { Plugin.SpawnLootAtStart.Value = false; }
    }

    /// <summary>
    /// With 914 at chance 1 and the other two at 0, exactly one machine appears, showing that each
    /// chance is rolled separately.
    /// </summary>
    [Fact]
    public void EachMachineIsRolledOnItsOwn()
    {
        Boot.Level();
        EngineLoop.Run(2.1f);
        Plugin.Machine914Chance.Value = 1f;
        Plugin.Machine1162Chance.Value = Plugin.Machine294Chance.Value = 0f;
        try
        {
            Boot.Level();
            int log = ManualLogSource.Lines.Count;
            EngineLoop.Run(2.1f);
            var m = Assert.Single(Machines());
            Assert.IsType<Scp914>(m);
            Assert.Contains("[Info:SCPItems] Placed SCP-914 against a wall in this level.", ManualLogSource.Lines.Skip(log));
        }
        finally { Plugin.Machine914Chance.Value = 0f; }
    }

    /// <summary>
    /// Spawns a 914 at (0, 0, 2), turns its knob once per use press with 0.6 s between turns, then
    /// lets go. From 1:1, one turn gives Fine, two give Very Fine and three give Rough.
    /// </summary>
    private static Scp914 Machine914(PlayerAvatar p, int turns)
    {
        var m = Host.Loot("Valuable SCP-914", new Vector3(0f, 0f, 2f)).GetComponent<Scp914>();
        Host.Grab(p, m.gameObject);
        for (int i = 0; i < turns; i++) { Host.PressUse(); EngineLoop.Run(0.6f); }
        Host.Release(p);
        return m;
    }

    [Fact]
    public void Scp914OnFineRefinesLootAndTurnsAHandgunIntoAnA7()
    {
        var p = Boot.Level();
        var m = Machine914(p, 1);
        // The machine itself is loot worth 6000 to 10000.
        Assert.InRange(Worth(m.gameObject), 6000f, 10000f);
        Assert.Contains("SCP-914: Fine", Shown.Last());
        var loot = Valuable(Spot(m, typeof(Scp914), "Intake"));
        var gun = NetworkPrefabs.SpawnNetworkPrefab(new PrefabRef("Items/Item Gun Handgun"), Spot(m, typeof(Scp914), "Intake"), Quaternion.identity);
        EngineLoop.Step();
        float was = Worth(loot);
        EngineLoop.Run(5.5f);
        // Fine gives back between 1.2 and 1.6 times the value, each bound rounded to tens: for was
        // = 1234, Round(148.08) × 10 = 1480 up to Round(197.44) × 10 = 1970.
        Assert.InRange(Worth(loot), Mathf.Round(was * 0.12f) * 10f, Mathf.Round(was * 0.16f) * 10f);
        Assert.True(Vector3.Distance(loot.transform.position, Spot(m, typeof(Scp914), "Output")) < 0.01f);
        Assert.Contains($"SCP-914 (Fine): ${Worth(loot)}", Shown);
        // Unity's == on a destroyed object: the handgun is consumed, and an A7 exists in its
        // place.
        Assert.True(gun == null);
        Assert.Contains(Object.FindObjectsOfType<ItemAttributes>(), a => a.item.name == "Item A7");
        Assert.Contains("SCP-914 (Fine): out comes an A7!", Shown);
    }

    [Fact]
    public void Scp914OnRoughDestroysLootAndItems()
    {
        var p = Boot.Level();
        var m = Machine914(p, 3);  // 1:1 → Fine → Very Fine → Rough
        Assert.Contains("SCP-914: Rough", Shown.Last());
        var loot = Valuable(Spot(m, typeof(Scp914), "Intake"));
        var pill = Host.Item("Item SCP 500", Spot(m, typeof(Scp914), "Intake"));
        EngineLoop.Run(5.5f);
        Assert.True(loot == null && pill == null);
        Assert.Contains("SCP-914 (Rough): nothing comes out but dust.", Shown);
    }

    [Fact]
    public void Scp914OnVeryFineCanBlowUpAtTheOutput()
    {
        var p = Boot.Level();
        // A risk of 1 makes the blow-up certain, and 0.4 is put back afterwards. With the player's
        // eyes at the output, the blast destroys the loot and takes 30 health.
        Plugin.MachineVeryFineRisk.Value = 1f;
        try
        {
            var m = Machine914(p, 2);
            var loot = Valuable(Spot(m, typeof(Scp914), "Intake"));
            p.transform.position = Spot(m, typeof(Scp914), "Output") + Vector3.down * 1.5f;  // eyes at the output
            EngineLoop.Run(5.5f);
            Assert.True(loot == null);
            Assert.Equal(70, p.playerHealth.health);
        }
        finally { Plugin.MachineVeryFineRisk.Value = 0.4f; }
    }

    /// <summary>
    /// Use while holding the jar takes 25 health and gives one shop item. Loot dropped into the
    /// hole pays instead: within 1 s it gives another item and leaves health at 75.
    /// </summary>
    [Fact]
    public void Scp1162TakesBloodOrLootAndGivesAShopItem()
    {
        var p = Boot.Level();
        var jar = Host.Loot("Valuable SCP-1162", new Vector3(0f, 0f, 1f)).GetComponent<Scp1162>();
        Host.Grab(p, jar.gameObject);
        Assert.InRange(Worth(jar.gameObject), 3000f, 5000f);
        int items = Object.FindObjectsOfType<ItemAttributes>().Length;
        Host.PressUse();
        Host.Release(p);
        Assert.Equal(75, p.playerHealth.health);
        Assert.Equal(items + 1, Object.FindObjectsOfType<ItemAttributes>().Length);
        Assert.StartsWith("SCP-1162 gives back: ", Shown.Last());   // read last, over the price message

        var loot = Valuable(Spot(jar, typeof(Scp1162), "Hole"));
        EngineLoop.Run(1f);
        Assert.True(loot == null);
        Assert.Equal(items + 2, Object.FindObjectsOfType<ItemAttributes>().Length);
        Assert.Equal(75, p.playerHealth.health);
    }

    /// <summary>
    /// Spawns SCP-294 at the origin and steps once before the order is spoken, then places a cup
    /// under the spout and gives it 2 s to fill.
    /// </summary>
    private static Cup294 Pour(PlayerAvatar p, string order)
    {
        var m = Host.Loot("Valuable SCP-294", Vector3.zero).GetComponent<Scp294>();
        EngineLoop.Step();
        p.ChatMessageSpeak(order);
        var cup = Host.Item("Item SCP 294 Cup", Spot(m, typeof(Scp294), "Spout")).GetComponent<Cup294>();
        EngineLoop.Run(2f);
        return cup;
    }

    [Fact]
    public void Scp294TakesAnOrderInChatAndFillsAnEmptyCup()
    {
        var p = Boot.Level();
        var cup = Pour(p, "A cup of steaming tea, please");
        Assert.Contains("SCP-294: TEA. Place a cup.", Shown);
        // Reads the cup's private drink field to confirm that the order resolved to the tea drink,
        // not just that it was announced.
        Assert.Equal(Drinks.Tea, typeof(Cup294).GetField("drink", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(cup));
        // A second order is answered too, and "antigravity" is matched to the hyphenated drink
        // name.
        p.ChatMessageSpeak("antigravity");
        Assert.Contains("SCP-294: ANTI-GRAVITY. Place a cup.", Shown);
    }

    [Fact]
    public void Scp294AnswersOutOfRangeForNoKnownDrinkAndIgnoresFarPlayers()
    {
        var p = Boot.Level();
        Host.Loot("Valuable SCP-294", Vector3.zero);
        EngineLoop.Step();
        p.ChatMessageSpeak("a cup of nothing");
        Assert.Contains("SCP-294: OUT OF RANGE", Shown);
        // The first order was heard from the player's start; 3.5 m from the machine, an order gets
        // no answer at all.
        p.transform.position = new Vector3(0f, 0f, -3.5f);
        p.ChatMessageSpeak("coffee");
        Assert.DoesNotContain(Shown, s => s.Contains("COFFEE"));
    }

    /// <summary>
    /// Coffee heals 10 and sets a 1.2 speed multiplier, then the cup is empty: a use 1.6 s later
    /// only says so and heals nothing.
    /// </summary>
    [Fact]
    public void Scp294CupDrunkActsThenIsEmpty()
    {
        var p = Boot.Level();
        var cup = Pour(p, "coffee");
        p.playerHealth.health = 50;
        Host.Grab(p, cup.gameObject);
        Host.PressUse();
        Assert.Equal(60, p.playerHealth.health);
        Assert.Equal(1.2f, PlayerController.instance.overrideSpeedMultiplier);
        Assert.Contains("Coffee", Shown);
        Assert.True(cup.Empty);
        EngineLoop.Run(1.6f);
        Host.PressUse();
        Assert.Equal("The cup is empty. Fill it at SCP-294.", Shown.Last());
        Assert.Equal(60, p.playerHealth.health);
        EngineLoop.Run(3f);  // a told text holds every other text back for 3 s
    }
}
