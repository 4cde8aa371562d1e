using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Xunit;

namespace SCPItems.Tests;

public class LoadTests
{
    [Fact]
    public void EveryBuilderRegistersAndEveryPatchApplies()
    {
        Boot.Load();
        var log = ManualLogSource.Lines;
        Assert.DoesNotContain(log, l => l.Contains("Failed to build"));
        // Awake runs 41 builders; each logs at least one "Registered" line.
        Assert.True(log.Count(l => l.Contains("Registered ")) >= 41);
        // Each patch method of the seven patch classes has its target patched by this plug-in.
        var patched = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo).ToList();
        Assert.Contains(patched, p => p.Owners.Contains(Plugin.Guid));
        foreach (var m in new[] { "HoldToldText", "SleepMute", "HideInRange", "GiveTestItems" })
            Assert.Contains(patched, p => p.Prefixes.Concat(p.Postfixes).Any(x => x.PatchMethod.Name == m));
        foreach (var t in new[] { typeof(Scp1853.GunPatch), typeof(DisruptorSounds.ChargePatch), typeof(Jailbird.SwingPatch),
                     typeof(Scp294.ChatPatch), typeof(Scp714.HurtPatch), typeof(EnemyScope) })
            Assert.Contains(patched, p => p.Prefixes.Concat(p.Postfixes).Any(x => x.PatchMethod.DeclaringType == t));
    }

    [Fact]
    public void SettingsFileHoldsDefaultsAndClampsOutOfRangeValues()
    {
        Boot.Load();
        // The file said Seconds = 200; the range is 3..120.
        Assert.Equal(120f, Plugin.CapSeconds.Value);
        var text = File.ReadAllText(Boot.ConfigFile);
        Assert.Contains("[SCP-268]", text);
        Assert.Contains("Seconds = 120", text);
        Assert.Contains("CooldownSeconds = 5", text);
        Assert.Equal(240, File.ReadAllLines(Boot.ConfigFile).Count(l => !l.StartsWith("#") && l.Contains(" = ")));
    }
}
