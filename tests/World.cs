// A stand-in world with the plug-in added to it as the loader adds it.
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using ValheimCelShading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// Engine, Paths, Player.m_localPlayer and WorldGenerator.instance are static and rebuilt by each
/// World, which is why the assembly attribute runs the tests one at a time.
/// </summary>
internal sealed class World
{
    /// <summary>
    /// Config text to pass to the constructor; the section and key must match the ones the plug-in
    /// binds for Mode = Off to take effect.
    /// </summary>
    public const string PerfOff = "[8 - Desempenho]\nMode = Off";
    public readonly string Root = Directory.CreateTempSubdirectory("valcel").FullName;
    public readonly Camera Camera;
    public readonly Light Sun;
    public readonly ClutterSystem Clutter;
    /// <summary>
    /// Stays null until Start is called, so a test can write config and set up objects before the
    /// plug-in wakes.
    /// </summary>
    public Plugin Plugin;

    /// <summary>An empty engine with the loader's root in a new folder and the config text given.</summary>
    public World(string config = null)
    {
        // Clears every object and key left by the previous test before this world is built.
        Engine.Reset();
        Paths.BepInExRootPath = Root;
        // The config file is written only when text is given; with null the plug-in starts with no
        // file and uses its defaults.
        if (config != null)
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(ConfigFile, config);
        }
        // The MainCamera tag is what lets Camera.main find this camera.
        Camera = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        Sun = new GameObject("Sun").AddComponent<Light>();
        // Gives the sun a known shadow resolution at the start, so a test can compare against it
        // later.
        Sun.shadowResolution = LightShadowResolution.VeryHigh;
        new GameObject("_GameMain").AddComponent<EnvMan>().m_dirLight = Sun;
        new GameObject("Hud").AddComponent<Hud>();
        new GameObject("MessageHud").AddComponent<MessageHud>();
        Clutter = new GameObject("ClutterSystem").AddComponent<ClutterSystem>();
        WorldGenerator.instance = new WorldGenerator();
    }

    /// <summary>
    /// Static, so it reads the Plugin type's Settings rather than this World's Plugin field.
    /// </summary>
    public static CelSettings S => Plugin.Settings;
    public static string Bundle => Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "valcelshaders");
    public string ConfigFile => Path.Combine(Paths.ConfigPath, Plugin.Id + ".cfg");
    /// <summary>
    /// An empty string when nothing has been logged yet, so tests can call Contains on it without a
    /// null check.
    /// </summary>
    public string Log => File.Exists(Path.Combine(Root, "LogOutput.log")) ? File.ReadAllText(Path.Combine(Root, "LogOutput.log")) : "";

    public World Start()
    {
        // Adding the component to a new object runs the plug-in's start-up as the loader would;
        // returning this allows new World(cfg).Start().
        Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        return this;
    }

    public void Frames(float seconds, float dt = 1f / 60f)
    {
        // Steps are added in float, so one second at the default step runs about sixty frames.
        for (float t = 0; t < seconds; t += dt)
            Engine.RunFrame(dt);
    }

    /// <summary>Presses the shortcut for one frame.</summary>
    public void Press(params KeyCode[] keys)
    {
        // The keys are down for exactly one frame and released before the next, so a single toggle
        // is seen.
        Engine.Hold(keys);
        Engine.RunFrame(1f / 60f);
        Engine.Release(keys);
    }

    public static GameObject Spawn(string name)
    {
        var go = new GameObject(name);
        go.AddComponent<MeshRenderer>();
        go.AddComponent<ZNetView>();
        return go;
    }

    public WaterVolume Water()
    {
        var water = new GameObject("WaterVolume").AddComponent<WaterVolume>();
        water.m_waterSurface = water.gameObject.AddComponent<MeshRenderer>();
        return water;
    }

    /// <summary>
    /// Buffers are matched only by name, among those attached to the main camera at the given
    /// event.
    /// </summary>
    public bool Has(UnityEngine.Rendering.CameraEvent evt, string buffer) =>
        Camera.GetCommandBuffers(evt).Any(b => b.name == buffer);
}
