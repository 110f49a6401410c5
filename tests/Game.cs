using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HudWorld;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

// Starts the game with the plug-in, as BepInEx does, in a game folder of the test's own.
internal static class Game
{
    public static string Folder { get; private set; } = "";

    public static HudWorldPlugin Start(string? folder = null)
    {
        Host.Reset();
        Folder = folder ?? Directory.CreateTempSubdirectory("hud-").FullName;
        Directory.SetCurrentDirectory(Folder);
        GameSetup.Start();
        var plugin = (HudWorldPlugin)Chainloader.Start(typeof(HudWorldPlugin).Assembly).Single();
        Host.Step();
        return plugin;
    }

    public static string ConfigPath => Path.Combine(Folder, "BepInEx", "config", "Sytelin.HudUiRepoWorld.cfg");

    public static void Stop(HudWorldPlugin plugin)
    {
        Object.Destroy(plugin.gameObject);
        Host.Flush();
    }
}
