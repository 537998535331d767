// The start. It does the host's part and no more: lays out the BepInEx loader's folders, loads
// Forge UI as the loader would (config file, log, PluginInfo, Load), runs frames, and takes the
// stand-in game from the main menu to the lobby and into a level, then prints what the plug-in put
// on screen (the stand-in's objects: names, positions, texts). The few calls of a mod in the middle
// are the README's example, so there is something of a mod's for the plug-in to show.
using System.Reflection;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using ForgeUI;
using TMPro;
using UnityEngine;

string root = Path.Combine(AppContext.BaseDirectory, "BepInEx");
if (Directory.Exists(root)) Directory.Delete(root, true);
// The plug-in's folder as a player installs it: ForgeUI.dll with its lang/ and fonts/ beside it.
string folder = Path.Combine(root, "plugins", "ForgeUI");
Directory.CreateDirectory(folder);
File.Copy(Path.Combine(AppContext.BaseDirectory, "ForgeUI.dll"), Path.Combine(folder, "ForgeUI.dll"));
foreach (string sub in new[] { "lang", "fonts" })
{
    string from = Path.Combine(AppContext.BaseDirectory, sub);
    if (!Directory.Exists(from)) continue;
    Directory.CreateDirectory(Path.Combine(folder, sub));
    foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(folder, sub, Path.GetFileName(file)));
}

// The loader finds the plug-in class by its BepInPlugin attribute and loads it.
Type pluginType = typeof(UIKit).Assembly.GetTypes().Single(type => type.GetCustomAttribute<BepInPlugin>() != null);
IL2CPPChainloader.Start(root).LoadPlugin(pluginType, Path.Combine(folder, "ForgeUI.dll"));

// The README's example: a mod adds a lobby button, a menu-bar button and a HUD label.
UIKitMod mod = UIKit.Mod("Example.Mod");
mod.AddLobbyButton("Hello", "HELLO", bar => Console.WriteLine("Hello from a lobby bar"));
mod.AddMenuBarButton("Hello", "HELLO", () => Console.WriteLine("Hello from the menu bar"));
mod.AddLabel("Clock", () => "T+" + Time.time.ToString("0.0"));

Scene("main menu", () => GameWorld.MainMenu());
Scene("lobby", () => GameWorld.Lobby(4));
Scene("level", () => GameWorld.Level());
Scene("level end", () => GameWorld.EndLevel());

// The game builds a scene and frames run. Then the plug-in's own objects (it names them "ForgeUI.*")
// that are new or changed are printed with what is under them, and the game's objects it moved.
static void Scene(string title, Action build)
{
    var before = new Dictionary<IntPtr, (string Place, string State)>();
    foreach (GameObject go in EngineHost.LiveObjects().OfType<GameObject>()) before[go.Pointer] = (Place(go), State(go));
    build();
    for (int frame = 0; frame < 30; frame++) EngineHost.Step();

    Console.WriteLine($"== {title}: what Forge UI put on screen");
    int printed = 0;
    foreach (GameObject go in EngineHost.LiveObjects().OfType<GameObject>())
    {
        if (Ours(go.transform.parent))
            continue;
        if (go.name.StartsWith("ForgeUI.", StringComparison.Ordinal))
        {
            if (Changed(go, before)) printed += Print(go, 0);
        }
        else if (before.TryGetValue(go.Pointer, out var was) && was.Place != Place(go))
        {
            Console.WriteLine($"moved {PathOf(go)}: {State(go)}");
            printed++;
        }
    }
    if (printed == 0) Console.WriteLine("(nothing new)");
}

static bool Ours(Transform? at) =>
    at != null && (at.gameObject.name.StartsWith("ForgeUI.", StringComparison.Ordinal) || Ours(at.parent));

static bool Changed(GameObject go, Dictionary<IntPtr, (string Place, string State)> before)
{
    if (!before.TryGetValue(go.Pointer, out var was) || was.State != State(go)) return true;
    for (int i = 0; i < go.transform.childCount; i++)
        if (Changed(go.transform.GetChild(i).gameObject, before)) return true;
    return false;
}

static int Print(GameObject go, int depth)
{
    Console.WriteLine($"{new string(' ', depth * 2)}{(depth == 0 ? PathOf(go) : go.name)}: {State(go)}");
    int lines = 1;
    for (int i = 0; i < go.transform.childCount; i++) lines += Print(go.transform.GetChild(i).gameObject, depth + 1);
    return lines;
}

static string PathOf(GameObject go) => go.transform.parent == null ? go.name : PathOf(go.transform.parent.gameObject) + "/" + go.name;

// Where a game object is and how large: what the plug-in changes when it moves or hides one.
static string Place(GameObject go)
{
    Vector3 at = go.transform.position, scale = go.transform.lossyScale;
    return $"{at.x:0.#} {at.y:0.#} {at.z:0.#} {scale.x:0.##} {scale.y:0.##}";
}

static string State(GameObject go)
{
    Vector3 at = go.transform.position, scale = go.transform.localScale;
    string text = go.GetComponent<TMP_Text>() is { } label ? $" text=\"{label.text}\"" : "";
    return $"{(go.activeInHierarchy ? "shown" : "hidden")} at ({at.x:0.#}, {at.y:0.#}, {at.z:0.#})"
        + (scale == Vector3.one ? "" : $" scale ({scale.x:0.##}, {scale.y:0.##})") + text;
}
