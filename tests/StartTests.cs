/*
 * Checks that constructing a Game runs plugin startup: it logs the inflictor map and damage hook,
 * writes the config file, and migrates an unversioned config while keeping other user values.
 */
using System.IO;
using DpsMeter.Tracking;
using Xunit;

namespace DpsMeter.Tests;

public class StartTests
{
    [Fact]
    public void Start_BindsConfigAppliesEveryPatchAndLogs()
    {
        using var game = new Game();
        Assert.Contains(game.Log, l => l.StartsWith("inflictor map: 3 prefabs"));
        Assert.Contains(game.Log, l => l.StartsWith("hooked onServerDamageDealt | "));
        Assert.DoesNotContain(game.Log, l => l.Contains("patch failed"));
        Assert.True(File.Exists(Path.Combine(game.Dir, "BepInEx/config/ixnonia.dpsmeter.cfg")));
    }

    [Fact]
    public void Start_MigratesAnOlderConfigAndKeepsUserValues()
    {
        // With no ConfigVersion, the width of 440 and 8 rows are expected to become 300 and 14,
        // while a margin of 30 survives.
        using var game = new Game("[Display]\nPanelWidth = 440\nMaxDetailRows = 8\nPanelMargin = 30\n");
        string cfg = File.ReadAllText(Path.Combine(game.Dir, "BepInEx/config/ixnonia.dpsmeter.cfg"));
        Assert.Contains("PanelWidth = 300", cfg);
        Assert.Contains("MaxDetailRows = 14", cfg);
        Assert.Contains("ConfigVersion = 2", cfg);
        Assert.Contains("PanelMargin = 30", cfg);
    }

    [Fact]
    public void Start_LeavesAMigratedWidthOf440Alone()
    {
        // ConfigVersion = 2 marks the file as already migrated, so 440 must stay.
        using var game = new Game("[Display]\nPanelWidth = 440\nConfigVersion = 2\n");
        Assert.Equal(440f, PluginConfig.PanelWidth.Value);
    }
}
