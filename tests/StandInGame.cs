using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace SlingshotSpecialAmmo.Tests;

/// <summary>Plays the stand-in game as a person does: a fresh game folder with the plug-in in BepInEx/plugins and
/// its settings file, commands typed in, the printout read.</summary>
internal sealed class StandInGame
{
    private static readonly string Here = AppContext.BaseDirectory;
    private readonly string _folder = Directory.CreateDirectory(Path.Combine(Here, "games", Guid.NewGuid().ToString("N"))).FullName;

    internal StandInGame(string settings = null)
    {
        var plugins = Directory.CreateDirectory(Path.Combine(_folder, "BepInEx", "plugins")).FullName;
        foreach (var file in new[] { "SlingshotSpecialAmmo.dll", "BelneTroLib.dll", "0Harmony.dll" })
            File.Copy(Path.Combine(Here, file), Path.Combine(plugins, file));
        if (settings == null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
        File.WriteAllText(SettingsFile, settings);
    }

    internal string SettingsFile => Path.Combine(_folder, "BepInEx", "config", "galteno.sotf.slingshotspecialammo.cfg");

    /// <summary>Starts the game, types the commands and returns all it printed.</summary>
    internal string Play(params string[] commands)
    {
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(Here, "Game.dll"));
        start.ArgumentList.Add(_folder);
        using var game = Process.Start(start);
        game.StandardInput.Write(string.Join("\n", commands) + "\nquit\n");
        game.StandardInput.Close();
        var printed = game.StandardOutput.ReadToEnd();
        game.WaitForExit();
        return printed;
    }

    /// <summary>A new game with these settings, played with these commands.</summary>
    internal static string Run(string settings, params string[] commands) => new StandInGame(settings).Play(commands);

    /// <summary>The commands that load a world, open the backpack and ready the slingshot in hand, then the given ones.</summary>
    internal static string[] Armed(params string[] commands) => new[] { "world", "open", "give 459 1", "equip 459", "wait 1" }.Concat(commands).ToArray();

    /// <summary>What the game printed from a command (its nth time played) until the next one.</summary>
    internal static string After(string printed, string command, int nth = 0)
    {
        var start = -1;
        for (var i = 0; i <= nth; i++)
            if ((start = printed.IndexOf("> " + command + "\n", start + 1, StringComparison.Ordinal)) < 0) throw new ArgumentException($"'{command}' was not played");
        var end = printed.IndexOf("\n> ", start + 1, StringComparison.Ordinal);
        return end < 0 ? printed[start..] : printed[start..end];
    }
}
