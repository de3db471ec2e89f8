/*
 * Plays the loader, the game and the player for the plug-in on the stand-ins. As the loader it sets
 * the BepInEx root to the folder given and adds each plug-in class of the plug-in's assembly to a
 * GameObject. As the game it builds a small world. As the player it presses the shortcuts given,
 * one game second apart, runs frames of 1/60 s for the game seconds given, and prints what the
 * screen shows at the end.
 *
 *   dotnet run --project example -- <folder> [game seconds] [shortcut ...]
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

if (args.Length == 0)
{
    Console.WriteLine("uso: <pasta> [segundos de jogo] [atalho ...], ex.: run 10 LeftControl+F8");
    return 1;
}
var numbers = args.Skip(1).Where(a => float.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out _)).ToList();
var shortcuts = args.Skip(1).Where(a => !numbers.Contains(a)).Select(a => a.Split('+').Select(Enum.Parse<KeyCode>).ToArray()).ToList();
float seconds = numbers.Count > 0 ? float.Parse(numbers[0], CultureInfo.InvariantCulture) : shortcuts.Count + 2f;

// The loader: root folder, then every plug-in class of the plug-in's assembly on one object.
Paths.BepInExRootPath = Path.GetFullPath(args[0]);
Directory.CreateDirectory(Paths.BepInExRootPath);
var manager = new GameObject("BepInEx_Manager");
foreach (var type in Assembly.Load("ValheimCelShading").GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
    manager.AddComponent(type);

// The game: a small world.
var cam = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
cam.renderingPath = RenderingPath.DeferredShading;
Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
var sun = new GameObject("Sun").AddComponent<Light>();
sun.shadowResolution = LightShadowResolution.VeryHigh;
new GameObject("_GameMain").AddComponent<EnvMan>().m_dirLight = sun;
new GameObject("Hud").AddComponent<Hud>();
new GameObject("MessageHud").AddComponent<MessageHud>();
var clutter = new GameObject("ClutterSystem").AddComponent<ClutterSystem>();
clutter.m_clutter.Add(new ClutterSystem.Clutter { m_name = "grass", m_biome = Heightmap.Biome.Meadows });
clutter.m_clutter.Add(new ClutterSystem.Clutter { m_name = "grass short", m_biome = Heightmap.Biome.Meadows });
WorldGenerator.instance = new WorldGenerator();
var water = new GameObject("WaterVolume").AddComponent<WaterVolume>();
water.m_waterSurface = water.gameObject.AddComponent<MeshRenderer>();
Spawn("Pickable_Stone").AddComponent<Pickable>().m_itemPrefab = new GameObject("Stone");
Spawn("Bush01").AddComponent<Destructible>().m_destructibleType = DestructibleType.Tree;
Spawn("Rock_4").AddComponent<Destructible>();

// The player: one shortcut each game second, frames of 1/60 s.
int frames = (int)(seconds * 60f);
for (int f = 1; f <= frames; f++)
{
    var keys = f % 60 == 0 && f / 60 <= shortcuts.Count ? shortcuts[f / 60 - 1] : Array.Empty<KeyCode>();
    Engine.Hold(keys);
    Engine.RunFrame(1f / 60f);
    Engine.Release(keys);
}
Console.WriteLine("Tela: " + Engine.ScreenText);
return 0;

static GameObject Spawn(string name)
{
    var go = new GameObject(name);
    go.AddComponent<MeshRenderer>();
    go.AddComponent<ZNetView>();
    return go;
}
