// The tests' side of the host: loads Forge UI once per test process as the BepInEx loader would
// (its folders, its config file, its log, its PluginInfo, then Load) and takes the stand-in game
// through its scenes with frames in between, as examples/Host does.
using System.IO.Compression;
using System.Text;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Player;
using UnityEngine;

namespace ForgeUI.Tests;

internal static class Host
{
    private static readonly List<string> Lines = new();
    private static bool _loaded;

    /// <summary>The loader's folder of this test run (config/, plugins/).</summary>
    internal static string Root { get; } = Path.Combine(Path.GetTempPath(), "forgeui-tests-" + Environment.ProcessId);

    /// <summary>Every log line so far, as the loader's console shows it.</summary>
    internal static IReadOnlyList<string> Log
    {
        get { lock (Lines) return Lines.ToArray(); }
    }

    internal static void Load()
    {
        if (_loaded) return;
        _loaded = true;
        ManualLogSource.AnyLogEvent += (_, line) => { lock (Lines) Lines.Add(line.ToString()); };
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
        // The plug-in's folder as a player installs it: the DLL with its lang/ and fonts/ beside it.
        string built = Path.GetDirectoryName(typeof(Plugin).Assembly.Location)!;
        string folder = Path.Combine(Root, "plugins", "ForgeUI");
        Directory.CreateDirectory(folder);
        File.Copy(Path.Combine(built, "ForgeUI.dll"), Path.Combine(folder, "ForgeUI.dll"));
        foreach (string sub in new[] { "lang", "fonts" })
            foreach (string file in Directory.Exists(Path.Combine(built, sub)) ? Directory.GetFiles(Path.Combine(built, sub)) : [])
            {
                Directory.CreateDirectory(Path.Combine(folder, sub));
                File.Copy(file, Path.Combine(folder, sub, Path.GetFileName(file)));
            }
        // The first load reads a config a player left with a non-finite offset and two strengths out
        // of range; SettingsTests checks what the plug-in makes of them.
        Directory.CreateDirectory(Path.Combine(Root, "config"));
        File.WriteAllText(Path.Combine(Root, "config", "EvtaNix.ForgeUI.cfg"),
            "[Hud]\nOffsetX = NaN\n\n[Screen]\nVisorFrame = 1.7\nGlow = -0.5\n");
        IL2CPPChainloader.Start(Root).LoadPlugin(typeof(Plugin), Path.Combine(folder, "ForgeUI.dll"));
        Frames();
    }

    internal static void MainMenu()
    {
        Load();
        LeaveLevel();
        GameWorld.MainMenu();
        Frames(2);
    }

    internal static void Lobby()
    {
        Load();
        LeaveLevel();
        GameWorld.Lobby();
        Frames(2);
    }

    /// <summary>A fresh level from the lobby, as the game goes into one; gives the local player.</summary>
    internal static PlayerAgent Level()
    {
        Load();
        LeaveLevel();
        GameWorld.Lobby();
        Frames();
        PlayerAgent local = GameWorld.Level();
        Frames(3);
        return local;
    }

    internal static void Frames(int count = 1, float seconds = 1f / 60f)
    {
        for (int i = 0; i < count; i++) EngineHost.Step(seconds);
    }

    private static void LeaveLevel()
    {
        if (GameStateManager.CurrentStateName == eGameStateName.InLevel) GameWorld.EndLevel();
    }

    /// <summary>A white square PNG of size x size pixels, as a mod ships its pictures and icons.</summary>
    internal static string Png(string folder, string file, int size)
    {
        var rows = new byte[size * (size * 4 + 1)];
        for (int i = 0; i < rows.Length; i++) rows[i] = i % (size * 4 + 1) == 0 ? (byte)0 : (byte)255;
        var packed = new MemoryStream();
        using (var zlib = new ZLibStream(packed, CompressionLevel.Fastest, true)) zlib.Write(rows);
        var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        byte[] header = [.. BigEndian(size), .. BigEndian(size), 8, 6, 0, 0, 0];
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", packed.ToArray());
        Chunk(png, "IEND", []);
        string path = Path.Combine(folder, file);
        File.WriteAllBytes(path, png.ToArray());
        return path;
    }

    private static byte[] BigEndian(int value) => [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];

    private static void Chunk(Stream png, string type, byte[] data)
    {
        byte[] typed = [.. Encoding.ASCII.GetBytes(type), .. data];
        uint crc = 0xFFFFFFFF;
        foreach (byte b in typed)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
        }
        png.Write(BigEndian(data.Length));
        png.Write(typed);
        png.Write(BigEndian((int)~crc));
    }
}
