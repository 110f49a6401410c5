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
        // Past the grace a level left by the last test still has.
        Host.Run(4.2f);
        return plugin;
    }

    public static string ConfigPath => Path.Combine(Folder, "BepInEx", "config", "Sytelin.HudUiRepoWorld.cfg");

    // A level of the run, built by the game's level generator: returns once its objects have
    // started and generation is applied, with the local player at the origin facing +z.
    public static void Level(string name, System.Action spawn)
    {
        if (Players.All is { Count: 0 })
        {
            Me = PlayerAvatar.Spawn("Ada", true, Vector3.zero, 1001, 1);
            Camera.main.transform.position = new Vector3(0f, 1.6f, 0f);
        }
        RunManager.instance.ChangeLevel(GameSetup.Level(name));
        LevelGenerator.Instance.Generate(spawn);
        Host.Run(0.05f);
    }

    public static PlayerAvatar Me { get; private set; } = null!;

    // Lets the hud refresh its list.
    public static void Refresh() => Host.Run(HudWorldPlugin.Options.RefreshSeconds + 0.05f);

    // Changes a value in the settings file, as a user edits it.
    public static void Edit(string key, string value) =>
        File.WriteAllText(ConfigPath, System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(ConfigPath),
            "^" + System.Text.RegularExpressions.Regex.Escape(key) + " = .*$", key + " = " + value,
            System.Text.RegularExpressions.RegexOptions.Multiline));

    public static void Stop(HudWorldPlugin plugin)
    {
        Object.Destroy(plugin.gameObject);
        Host.Flush();
    }
}
