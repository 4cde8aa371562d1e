/*
 * Checks what loading the plug-in leaves behind by reading the captured log lines, Harmony's
 * records of applied patches and the settings file written to disk.
 */
using System.IO;
using System.Linq;
using System.Reflection;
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
        // Every patch method of the seven patch classes is applied to its target.
        var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(p => p.Prefixes.Concat(p.Postfixes)).Where(p => p.owner == Plugin.Guid)
            .Select(p => p.PatchMethod).ToHashSet();
        // The six classes listed here must hold exactly 20 prefix and postfix methods between
        // them, each found among the methods patched under Plugin.Guid. EnemyScope is checked only
        // by declaring type, so any one of its patches being applied passes.
        var patchMethods = new[] { typeof(Patches), typeof(Scp1853.GunPatch), typeof(DisruptorSounds.ChargePatch),
                typeof(Jailbird.SwingPatch), typeof(Scp294.ChatPatch), typeof(Scp714.HurtPatch) }
            .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            .Where(m => m.IsDefined(typeof(HarmonyPrefix)) || m.IsDefined(typeof(HarmonyPostfix))).ToList();
        Assert.Equal(20, patchMethods.Count);
        Assert.All(patchMethods, m => Assert.Contains(m, applied));
        Assert.Contains(applied, m => m.DeclaringType == typeof(EnemyScope));
    }

    [Fact]
    public void SettingsFileHoldsDefaultsAndClampsOutOfRangeValues()
    {
        Boot.Load();
        // The file said Seconds = 200; the range is 3..120.
        Assert.Equal(120f, Plugin.CapSeconds.Value);
        // The clamped 120 is written back to the file, not just held in memory. The 240 counts
        // non-comment key lines, one per setting.
        var text = File.ReadAllText(Boot.ConfigFile);
        Assert.Contains("[SCP-268]", text);
        Assert.Contains("Seconds = 120", text);
        Assert.Contains("CooldownSeconds = 5", text);
        Assert.Equal(240, File.ReadAllLines(Boot.ConfigFile).Count(l => !l.StartsWith("#") && l.Contains(" = ")));
    }
}
