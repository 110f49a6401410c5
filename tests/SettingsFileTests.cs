/*
 * Checks that the first start writes a config with every section and exactly one line per entry,
 * and that values edited in the file are read back at the next start. Edited values that are not
 * real settings, such as the mod version and the key text, are written over again from the
 * plugin's own data.
 */
using System.IO;
using System.Text.RegularExpressions;
using HudWorld;
using Xunit;

namespace Tests;

public class SettingsFileTests
{

    [Fact]
    public void HoldsEveryEntryAndReadsAnEditBackAtTheNextStart()
    {
        var plugin = Game.Start();
        string text = File.ReadAllText(Game.ConfigPath);
        foreach (string section in new[] { "0. Master Mode", "A.Mod Info", "B.Global", "C.Teammate Display", "D1.Cart Display",
                     "D2.Vehicle Display", "E. Truck Display", "F1.Panel Basics", "F2.Monster Stats", "F3.Value Stats",
                     "F4.Teammate Info", "Z.Settings Panel" })
            Assert.Contains("[" + section + "]", text);
        // Counts lines that start with no comment or section sign and contain " = "; the count
        // must equal the entries the config holds.
        Assert.Equal(plugin.Config.Count, Regex.Matches(text, "^[^#\\[\n].* = ", RegexOptions.Multiline).Count);
        Assert.Contains("# Acceptable value range: From 12 to 48\nTimer Font Size = 24", text);
        Assert.Contains("# Acceptable values: Map, Remaining\nClosed Map Display = Remaining", text);

        Game.Edit("Display Mode", "Basic");
        Game.Edit("Mod Version", "0.9.0");
        Game.Edit("Panel Key", "F5");
        // "Total" is not among the accepted values listed for this entry, and after the restart
        // the file holds Map.
        Game.Edit("Closed Map Display", "Total");
        Game.Stop(plugin);
        plugin = Game.Start(Game.Folder);

        Assert.Equal(HudStyle.Basic, HudWorldPlugin.Options.Style.Value);
        text = File.ReadAllText(Game.ConfigPath);
        // The edited version and key line are written over again: the version shows the plugin's
        // own, and the key line follows the edited Panel Key.
        Assert.Contains("Mod Version = 1.3.0", text);
        Assert.Contains("Settings Panel = Press F5 anywhere", text);
        Assert.Contains("Closed Map Display = Map", text);
        Game.Stop(plugin);
    }
}
