// SCP-079 and SCP-148, the SCP-019 pot, the SCP-504 crate and the SCP-131 pair, run as the host would.
using System.Linq;
using UnityEngine;
using Xunit;

namespace SCPItems.Tests;

public class CreatureTests
{
    /// <summary>
    /// Boot.Level clears this list: after three monsters on one level, the next level reads zero.
    /// </summary>
    private static int Monsters => EnemyDirector.instance.enemiesSpawned.Count;

    /// <summary>
    /// Matches on the AudioSource GameObject's name, not the clip name, unlike Sounding in the
    /// companion tests.
    /// </summary>
    private static int Sounds(string clip) => Object.FindObjectsOfType<AudioSource>().Count(a => a.name.Contains(clip));

    // A knock on the floor at the given speed (m/s), as the engine reports one.
    private static void Knock(GameObject go, float speed)
    {
        // Relative velocity points down at the given speed. The Step lets the object react before
        // the next knock arrives.
        Physics.SendCollisionEnter(go, new Collision(null, Vector3.down * speed));
        EngineLoop.Step();
    }

    [Fact]
    public void Scp079CallsOutTalksWhileCarriedAndLetsOutAMonsterWhenHurt()
    {
        var player = Boot.Level();
        player.transform.position = new Vector3(15f, 0f, 0f);
        var ai = Host.Loot("Valuable SCP-079", new Vector3(15f, 0.5f, 1f));
        var bubble = ai.GetComponent<SemiWorldText>();
        // The first call-out shows up within 8.2 s of being placed 1 m from the player.
        EngineLoop.Run(8.2f);
        Assert.NotNull(bubble.text);   // left alone near a player, it calls out
        EngineLoop.Run(10f);           // past the quiet after its longest line (8.2 s), before the next call-out

        Host.Grab(player, ai);
        // A grab triggers one of four fixed lines, and the same line goes to the text-to-speech
        // voice.
        Assert.Contains(bubble.text, new[] { "Good. Take me to the exit.", "Carefully. My tubes are old.", "Finally. Let us leave.", "Yes. Carry me out of here." });
        Assert.Equal(bubble.text, ai.GetComponentInChildren<TTSVoice>(true).lastSpokenText);
        EngineLoop.Run(11f);
        Assert.Contains("to your right", bubble.text);   // the extraction room lies along +x
        Host.Release(player);
        var dropped = ai.transform.position;

        // Knocks at 2 m/s each count as one hit.
        for (int hit = 1; hit <= 4; hit++) Knock(ai, 2f);
        EngineLoop.Run(3f);
        Assert.Equal(0, Monsters);   // four of HitsToSnap (5)
        Knock(ai, 2f);
        // The monster arrives within 3.2 s of the fifth hit. It is 8 to 25 m from the AI, below
        // the hardest difficulty, and already investigating the spot where the AI was dropped.
        EngineLoop.Run(3.2f);
        var monster = EnemyDirector.instance.enemiesSpawned.Single();
        float d = Vector3.Distance(monster.transform.position, ai.transform.position);
        Assert.InRange(d, 8f, 25f);
        Assert.NotEqual(EnemyParent.Difficulty.Difficulty3, monster.difficulty);
        Assert.Equal(dropped, monster.Enemy.StateInvestigate.onInvestigateTriggeredPosition);
    }

    [Fact]
    public void Scp079LetsOutAtMostSummonsPerLevelAndCountsAfreshOnTheNext()
    {
        var player = Boot.Level();
        player.transform.position = new Vector3(15f, 0f, 0f);
        var ai = Host.Loot("Valuable SCP-079", new Vector3(15f, 0.5f, 1f));
        EngineLoop.Step();
        // Eighteen hits would reach five hits three times over, and exactly three monsters come
        // out. The AI itself survives.
        for (int hit = 0; hit < 18; hit++) Knock(ai, 2f);
        EngineLoop.Run(3.2f);
        Assert.Equal(3, Monsters);
        Assert.True(ai);

        Boot.Level();   // a new level counts its summons afresh: two knocks of HitsToSnap (5) let nothing out
        ai = Host.Loot("Valuable SCP-079", new Vector3(15f, 0.5f, 1f));
        EngineLoop.Step();
        Knock(ai, 2f);
        Knock(ai, 2f);
        EngineLoop.Run(3.2f);
        Assert.Equal(0, Monsters);
    }

    [Fact]
    public void Scp079CarriedWarnsOfAMonsterBeforeTheExit()
    {
        var player = Boot.Level();
        player.transform.position = new Vector3(15f, 0f, 0f);
        var ai = Host.Loot("Valuable SCP-079", new Vector3(15f, 0.5f, 1f));
        // With the player's default facing along +z, a monster at z = -10 is behind them.
        Host.Monster(new Vector3(15f, 0f, -10f));
        Host.Grab(player, ai);
        EngineLoop.Run(11f);
        Assert.Contains("behind you", ai.GetComponent<SemiWorldText>().text);
    }

    [Fact]
    public void Scp148NearScp079KeepsItSilent()
    {
        var player = Boot.Level();
        player.transform.position = new Vector3(20f, 0f, 0f);
        var ai = Host.Loot("Valuable SCP-079", new Vector3(20f, 0.5f, 1f));
        // SCP-148 lies 1.5 m from SCP-079, close enough to mute both the call-outs and the carried
        // speech.
        Host.Loot("Valuable SCP-148", new Vector3(21.5f, 0.2f, 1f));
        EngineLoop.Run(9f);
        Host.Grab(player, ai);
        EngineLoop.Run(11f);
        Assert.Null(ai.GetComponent<SemiWorldText>().text);
        // The null-conditional covers a missing voice child as well as a voice that never spoke.
        Assert.Null(ai.GetComponentInChildren<TTSVoice>(true)?.lastSpokenText);
    }

    [Fact]
    public void Scp019TippedSpillsAMonsterAtItsMouth()
    {
        var player = Boot.Level();
        player.transform.position = new Vector3(20f, 0f, 0f);
        var pot = Host.Loot("Valuable SCP-019", new Vector3(22f, 0f, 0f));
        EngineLoop.Run(6.2f);
        // A 90-degree turn about x lays the pot on its side, which counts as tipped.
        pot.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
        EngineLoop.Run(0.5f);
        // The warning, camera shake and one sting come first, with no monster yet. The monster
        // appears within 1.2 s, less than 3 m from the mouth point 0.78 m up the pot's local axis.
        Assert.Equal("Something is crawling out of SCP-019...", ItemInfoUI.instance.messageCurrent);
        Assert.True(GameDirector.instance.CameraShake.strength > 0f);
        Assert.Equal(1, Sounds("scp106_sting"));
        Assert.Equal(0, Monsters);
        EngineLoop.Run(1.2f);
        var monster = EnemyDirector.instance.enemiesSpawned.Single();
        Assert.True(Vector3.Distance(monster.transform.position, pot.transform.TransformPoint(new Vector3(0f, 0.78f, 0f))) < 3f);
        Assert.NotEqual(EnemyParent.Difficulty.Difficulty3, monster.difficulty);
    }

    [Fact]
    public void Scp019SpillsEverySpillCooldownUpToMaxSpillsAndBreakingLetsOutALastOne()
    {
        var player = Boot.Level();
        player.transform.position = new Vector3(20f, 0f, 0f);
        var pot = Host.Loot("Valuable SCP-019", new Vector3(22f, 0f, 0f));
        EngineLoop.Run(6.2f);
        pot.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
        // Runs with a coarser 0.1 s step. The second spill comes between 39 and 43 s after
        // tipping, and by about 123 s there are three but no more.
        EngineLoop.Run(39f, 0.1f);
        Assert.Equal(1, Monsters);
        EngineLoop.Run(4f, 0.1f);
        Assert.Equal(2, Monsters);
        EngineLoop.Run(80f, 0.1f);
        Assert.Equal(3, Monsters);   // MaxSpills
        while (pot) Knock(pot, 8f);
        EngineLoop.Run(1.3f);
        Assert.Equal(4, Monsters);
    }

    [Fact]
    public void Scp504ThrowsATomatoAtTheLoudestTalkerThenSparesThem()
    {
        var loud = Boot.Level(2);
        var quiet = GameDirector.instance.PlayerList[1];
        loud.transform.position = new Vector3(20f, 0f, 0f);
        quiet.transform.position = new Vector3(20f, 0f, 2f);
        var crate = Host.Loot("Valuable SCP-504", new Vector3(25f, 0f, 0f));
        EngineLoop.Step();
        var value = crate.GetComponent<ValuableObject>();
        float before = value.dollarValueCurrent;
        // The search includes inactive children, but only tomatoes still active count, so a thrown
        // tomato drops out of the count.
        int Tomatoes() => crate.GetComponentsInChildren<Transform>(true).Count(t => t.name.StartsWith("Tomato ") && t.gameObject.activeSelf);
        int full = Tomatoes();
        // Both players are loud enough to be targets, and the one at 0.08 is the louder.
        loud.voiceChat.clipLoudness = 0.08f;
        quiet.voiceChat.clipLoudness = 0.03f;
        EngineLoop.Run(4.5f);
        Assert.Equal(96, loud.playerHealth.health);
        Assert.Equal(100, quiet.playerHealth.health);
        // A hit takes 4 health and 4 percent of the crate's value, rounded to tens. For example,
        // 1000 becomes 960.
        Assert.Equal(Mathf.Round(before * 0.96f / 10f) * 10f, value.dollarValueCurrent);
        Assert.Equal(full - 1, Tomatoes());
        var medium = Resources.Load<Rigidbody>("Valuables/03 Medium/Valuable Manor Trophy");
        // The crate weighs 0.7 of the game's medium Manor Trophy valuable.
        Assert.Equal(0.7f * medium.mass, crate.GetComponent<Rigidbody>().mass, 3);

        EngineLoop.Run(1.5f);   // the loud one is spared, so the quiet one is next
        Assert.Equal(96, quiet.playerHealth.health);
        // The loud player is left alone from 4.5 s until at least 22.5 s after the start and is
        // hit again before 24.5 s.
        EngineLoop.Run(17f);
        Assert.Equal(96, loud.playerHealth.health);
        EngineLoop.Run(2f);
        Assert.Equal(92, loud.playerHealth.health);
    }

    [Fact]
    public void Scp504MissesAPlayerWhoMovedAway()
    {
        var player = Boot.Level();
        player.transform.position = new Vector3(17f, 0f, 0f);
        var value = Host.Loot("Valuable SCP-504", new Vector3(25f, 0f, 0f)).GetComponent<ValuableObject>();
        EngineLoop.Step();
        float before = value.dollarValueCurrent;
        player.voiceChat.clipLoudness = 0.02f;
        // Steps until the value drops, up to 300 steps. The drop marks the moment of the throw.
        for (int i = 0; i < 300 && value.dollarValueCurrent == before; i++) EngineLoop.Step();
        Assert.NotEqual(before, value.dollarValueCurrent);   // thrown
        // Stepping 2 m back while the tomato flies makes it miss, so health stays at 100.
        player.transform.position += Vector3.back * 2f;   // while the tomato is in the air
        EngineLoop.Run(1f);
        Assert.Equal(100, player.playerHealth.health);
    }

    // The engine's physics for the pods, which the stand-in does not simulate: gravity and motion.
    private static void Fly(Scp131[] pods, float seconds)
    {
        // Steps in 0.02 s ticks: 1 s is 50 ticks. After each tick, gravity is added to the
        // velocity and the velocity to the position.
        for (int i = 0; i < seconds / 0.02f; i++)
        {
            EngineLoop.Step();
            foreach (var rb in pods.Select(p => p.GetComponent<Rigidbody>()))
            {
                rb.linearVelocity += Physics.gravity * 0.02f;
                rb.position += rb.linearVelocity * 0.02f;
            }
        }
    }

    [Fact]
    public void Scp131PairHoversFollowsCirclesAndSqueaksAtAMonster()
    {
        Boot.Load();
        // Forces the pair to spawn. Both settings are put back in finally so that later tests get
        // the defaults.
        Plugin.PodAlwaysSpawn.Value = true;
        Plugin.PodHover.Value = 1f;   // below the player's eyes
        try
        {
            var player = Boot.Level();
            EngineLoop.Run(2.6f);
            var pods = Object.FindObjectsOfType<Scp131>();
            Assert.Equal(2, pods.Length);
            var at = pods[0].transform.position;
            Assert.InRange(at.x, 15f, 35f);   // rooms 2 and 3: not the truck, start room or extraction

            // Puts the player 8 m along -x and 0.1 m below the first pod.
            player.transform.position = at + new Vector3(-8f, -0.1f, 0f);
            Fly(pods, 1f);
            foreach (var pod in pods)
            {
                var v = pod.GetComponent<Rigidbody>().linearVelocity;
                Assert.Equal(-2.2f, v.x, 1);   // towards the player at Speed
                Assert.InRange(pod.transform.position.y, 0.9f, 1.1f);   // HoverHeight
            }
            Fly(pods, 5f);
            foreach (var pod in pods)
            {
                // After 5 s of following, each pod circles between 1.5 and 2.6 m from the player.
                Assert.InRange(Vector3.Distance(pod.transform.position, player.transform.position), 1.5f, 2.6f);
                Assert.InRange(pod.transform.position.y, 1.35f, 1.55f);   // circling at eye height (1.5 - 0.06)
            }

            // A monster 5 m away gets one chirp from each pod within 0.4 s.
            Host.Monster(player.transform.position + Vector3.left * 5f);
            Assert.Equal(0, Sounds("SCP-131 chirp"));
            Fly(pods, 0.4f);
            Assert.Equal(2, Sounds("SCP-131 chirp"));
        }
        finally
        {
            Plugin.PodAlwaysSpawn.Value = false;
            Plugin.PodHover.Value = 1.45f;
        }
    }
}
