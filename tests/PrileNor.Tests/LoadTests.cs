/*
 * Runs the mod through the HostRun host with a script of commands and checks the printed output
 * and the saved settings file. The tests cover upgrading old settings, what runs in the menu and
 * after scene loads, restoring fog, and verbose logging.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using MelonLoader;
using Xunit;
using static PrileNor.Tests.HostRun;

namespace PrileNor.Tests;

/// <summary>Loading, settings, scenes, notifications and logging, through the host.</summary>
public class LoadTests
{
    [Fact]
    public void OldSettingsAreUpgradedOnceAndLaterChoicesKept()
    {
        var host = new HostRun();
        Directory.CreateDirectory(Path.GetDirectoryName(host.CfgPath));
        // A version-1 file: one run must rewrite it as version 4 with SwimSpeed 3 changed to 5,
        // ReflectVegetation false to true and OceanDetail 192 to 0.
        File.WriteAllText(host.CfgPath, "[PrileNor]\nConfigVersion = 1\nSwimSpeed = 3\nReflectVegetation = false\nOceanDetail = 192\n");
        Assert.Contains("PrileNor loaded", host.Run(""));
        string saved = File.ReadAllText(host.CfgPath);
        foreach (string line in new[] { "ConfigVersion = 4", "SwimSpeed = 5", "ReflectVegetation = true", "OceanDetail = 0" })
            Assert.Contains(line, saved);
        // Every entry of the category is saved.
        int entries = typeof(AtmoConfig).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Count(f => f.FieldType.IsSubclassOf(typeof(MelonPreferences_Entry)));
        // The saved file has exactly one "name = value" line for each MelonPreferences_Entry field
        // of AtmoConfig.
        Assert.Equal(entries, saved.Split('\n').Count(l => l.Contains(" = ")));

        // The player's own values, set after the upgrade, stay.
        File.WriteAllText(host.CfgPath, saved.Replace("SwimSpeed = 5", "SwimSpeed = 2")
            .Replace("ReflectVegetation = true", "ReflectVegetation = false").Replace("OceanDetail = 0", "OceanDetail = 192"));
        host.Run("");
        saved = File.ReadAllText(host.CfgPath);
        foreach (string line in new[] { "ConfigVersion = 4", "SwimSpeed = 2", "ReflectVegetation = false", "OceanDetail = 192" })
            Assert.Contains(line, saved);
    }

    [Fact]
    public void NothingTicksInTheMenuAndEachSceneStartsAfresh()
    {
        string menu = Play("frames 120; objects");
        Assert.DoesNotContain("Found the sea", menu);
        Assert.DoesNotContain("\nPrileNor_", menu);

        // Main is loaded twice, and the sea must be found once per load.
        string main = Play("scene Main; frames 5; objects; scene Main; frames 5; objects");
        Assert.Equal(2, main.Split('\n').Count(l => l.StartsWith("[PrileNor] Found the sea: 1 surface(s) at Y=0.00")));
        // Each listing holds one live ocean: the first scene's went with it.
        Assert.Equal(2, main.Split('\n').Count(l => l.StartsWith("PrileNor_Ocean: active True")));
    }

    [Fact]
    public void LeavingTheSceneUnderWaterPutsTheGamesFogBack()
    {
        string o = Play("scene Main; frames 10; teleport 48 1 25; frames 10; input forward; frames 120; input crouch; frames 90; status; " +
                        "scene Other; frames 2; status");
        // The first status reads the fog under water, the one after the scene change reads the fog
        // of the new scene.
        Assert.Equal(new[] { "ExponentialSquared", "Linear" }, Values(o, "fog mode"));
        Assert.Equal("0.01", Values(o, "fog density")[1]);
    }

    [Fact]
    public void VerboseLoggingAddsTheVerboseLines()
    {
        Assert.Contains("[PrileNor] [verbose] Ocean mesh:", Play("set VerboseLogging true; scene Main; frames 3"));
        // Without the setting, no verbose line is printed.
        Assert.DoesNotContain("[verbose]", Play("scene Main; frames 3"));
    }
}
