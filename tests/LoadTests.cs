/*
 * Starts the plugin through the test harness and checks its load message. It also checks that no
 * lookup logged a missing target, and that each expected Harmony owner ID sits on its game method.
 * Stopping the plugin must then leave every one of those methods with no owners at all.
 */
using System.Linq;
using HarmonyLib;
using HudWorld;
using Xunit;

namespace Tests;

public class LoadTests
{
    /// <summary>
    /// Harmony.GetPatchInfo gives null for a method that has never been patched, so that case
    /// becomes an empty array and the checks after stopping can use Assert.Empty.
    /// </summary>
    static string[] Owners(System.Type type, string method)
    {
        var info = Harmony.GetPatchInfo(AccessTools.Method(type, method));
        return info == null ? new string[0] : info.Owners.ToArray();
    }

    [Fact]
    public void LoadsPatchesTheGameAndUnpatchesOnDestroy()
    {
        // Only log lines written after this count are examined, so messages left by earlier tests
        // in the same process cannot satisfy or break the checks.
        int before = BepInEx.Logging.Logger.Lines.Count;
        var plugin = Game.Start();

        var log = BepInEx.Logging.Logger.Lines.Skip(before).ToList();
        Assert.Contains(log, l => l.EndsWith("HUD UI REPO WORLD 1.3.0 loaded. Settings panel: F2."));
        Assert.DoesNotContain(log, l => l.Contains("not found"));
        Assert.Contains("Sytelin.HudUiRepoWorld.track", Owners(typeof(ValuableObject), "AddToDollarHaulList"));
        Assert.Contains("Sytelin.HudUiRepoWorld.names", Owners(typeof(PlayerNameChecker), "Update"));
        Assert.Contains("Sytelin.HudUiRepoWorld.hud", Owners(typeof(RoundDirector), "Update"));
        Assert.Contains("Sytelin.HudUiRepoWorld.hud", Owners(typeof(StatsUI), "Fetch"));
        Assert.Contains("Sytelin.HudUiRepoWorld.panel", Owners(typeof(SemiFunc), "UIMouseHover"));

        Game.Stop(plugin);
        Assert.Empty(Owners(typeof(ValuableObject), "AddToDollarHaulList"));
        Assert.Empty(Owners(typeof(PlayerNameChecker), "Update"));
        Assert.Empty(Owners(typeof(RoundDirector), "Update"));
        Assert.Empty(Owners(typeof(StatsUI), "Fetch"));
        Assert.Empty(Owners(typeof(SemiFunc), "UIMouseHover"));
    }
}
