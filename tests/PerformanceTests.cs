// The performance mode, small objects, Auto mode and the benchmark, each through Plugin started on
// a stand-in world, then the rules they rest on.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using ValheimCelShading;
using Xunit;

namespace Tests;

public class PerformanceTests
{
    /// <summary>
    /// Turns a layer name into its index so the test can read Camera.layerCullDistances for a named
    /// layer instead of a fixed slot.
    /// </summary>
    private static int Layer(string name) => LayerMask.NameToLayer(name);

    /// <summary>
    /// Snapshot of every game value the performance mode is expected to change. The cull distances
    /// are joined into one string so that Assert.Equal compares the array by content rather than by
    /// reference.
    /// </summary>
    private static object[] GameValues(World w) => new object[]
    {
        QualitySettings.shadowDistance, QualitySettings.shadowCascades, QualitySettings.shadowResolution,
        QualitySettings.shadowProjection, QualitySettings.lodBias, w.Sun.shadowResolution,
        w.Clutter.m_distance, w.Clutter.m_amountScale, string.Join(",", w.Camera.layerCullDistances),
    };

    [Fact]
    public void MaxFpsCapsTheGamesValuesAndOffGivesThemBack()
    {
        var w = new World(World.PerfOff).Start();
        w.Frames(0.1f);
        // The snapshot is taken with the mode off and after frames have run, so it holds the
        // game's own values before any cap.
        var original = GameValues(w);

        // Frames follows each change so that the plug-in's per-frame update has run before the
        // values are checked.
        World.S.Perf.Value = PerfPreset.MaxFPS;
        w.Frames(0.1f);
        Assert.Equal(45f, QualitySettings.shadowDistance);
        Assert.Equal(1, QualitySettings.shadowCascades);
        Assert.Equal(ShadowResolution.Low, QualitySettings.shadowResolution);
        Assert.Equal(0.9f, QualitySettings.lodBias, 4);
        Assert.Equal(LightShadowResolution.Low, w.Sun.shadowResolution);
        Assert.Equal(36f, w.Clutter.m_distance, 4);
        Assert.Equal(0.7f, w.Clutter.m_amountScale, 4);
        var cull = w.Camera.layerCullDistances;
        // The cull distances are read by layer name: 120 for Default_small, 60 for item, and 150
        // for both effect and smoke.
        Assert.Equal(new[] { 120f, 60f, 150f, 150f }, new[] { cull[Layer("Default_small")], cull[Layer("item")], cull[Layer("effect")], cull[Layer("smoke")] });

        World.S.Perf.Value = PerfPreset.Off;
        w.Frames(0.1f);
        // Switching to Off has to give back the exact snapshot, not just something close to
        // defaults.
        Assert.Equal(original, GameValues(w));

        World.S.Perf.Value = PerfPreset.MaxFPS;
        w.Frames(0.1f);
        // Ctrl+F8 while MaxFPS is active has to restore the snapshot by itself, without the mode
        // first going to Off, and the check follows the press with no further Frames call.
        w.Press(KeyCode.LeftControl, KeyCode.F8);
        Assert.Equal(original, GameValues(w));
    }

    [Fact]
    public void UltraSwapsTallGrassForDenserShortGrassWhereItGrows()
    {
        var w = new World(World.PerfOff);
        // There are four clutter entries. "grass" grows in Meadows and Plains, and "grass tall"
        // grows in Meadows and BlackForest. The two short-grass entries differ in name casing and
        // biome and both start at an amount of 40.
        var tall = new ClutterSystem.Clutter { m_name = "grass", m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.Plains };
        var wide = new ClutterSystem.Clutter { m_name = "grass tall", m_biome = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest };
        var shortGrass = new ClutterSystem.Clutter { m_name = "grass short", m_biome = Heightmap.Biome.Meadows, m_amount = 40 };
        var plainsShort = new ClutterSystem.Clutter { m_name = "Short grass", m_biome = Heightmap.Biome.Plains, m_amount = 40 };
        w.Clutter.m_clutter.AddRange(new[] { tall, wide, shortGrass, plainsShort });
        w.Start().Frames(0.1f);

        World.S.Perf.Value = PerfPreset.Ultra;
        w.Frames(0.1f);
        // Under Ultra only the entry named plain "grass" is switched off. Both short-grass entries
        // go from 40 to 60 (1.5 × 40) whatever their casing.
        Assert.False(tall.m_enabled);
        Assert.True(wide.m_enabled);
        Assert.Equal(60, shortGrass.m_amount);
        Assert.Equal(60, plainsShort.m_amount);

        World.S.Perf.Value = PerfPreset.Off;
        w.Frames(0.1f);
        Assert.True(tall.m_enabled);
        Assert.Equal(40, shortGrass.m_amount);
        Assert.Equal(40, plainsShort.m_amount);
    }

    [Fact]
    public void RenderScaleDrawsIntoASmallerTextureThatPass3BringsToTheScreen()
    {
        var w = new World(World.PerfOff).Start();
        World.S.Perf.Value = PerfPreset.Custom;
        World.S.RenderScale.Value = 0.7f;
        w.Frames(0.1f);
        // At a render scale of 0.7 the camera target is 1344 pixels wide, which is 0.7 × 1920. The
        // screen text shows pass 3 wrapping pass 2.
        Assert.Equal(1344, w.Camera.targetTexture.width);
        Assert.Equal("ValCelPost[3](ValCelPost[2](Main Camera))", Engine.ScreenText);

        World.S.RenderScale.Value = 1f;
        w.Frames(0.1f);
        // At a scale of 1 the camera has no target texture. Assert.Single over every loaded camera
        // checks that no helper camera is left behind.
        Assert.Null(w.Camera.targetTexture);
        Assert.Single(Resources.FindObjectsOfTypeAll<Camera>());
        Assert.Equal("ValCelPost[2](Main Camera)", Engine.ScreenText);
    }

    [Fact]
    public void SmallObjectsLoseTheirShadowAndGetALodGroupUntilOff()
    {
        var w = new World(World.PerfOff).Start();
        World.S.Perf.Value = PerfPreset.Custom;
        World.S.NoSmallObjectShadows.Value = true;
        World.S.SmallObjectScreenSize.Value = 0.02f;
        w.Frames(0.1f);
        // The objects are spawned after the mode is already on, so the test covers objects that
        // appear while it runs.
        var stone = World.Spawn("Pickable_Stone(Clone)");
        stone.AddComponent<Pickable>().m_itemPrefab = new GameObject("Stone");
        var rock = World.Spawn("Rock_4(Clone)");
        rock.AddComponent<Destructible>();
        w.Frames(0.1f);
        // The pickable stone loses its shadow and gains a LODGroup whose first LOD cuts at the
        // configured 0.02. The rock, which has only a Destructible, keeps its shadow and gets no
        // LODGroup.
        Assert.Equal(ShadowCastingMode.Off, stone.GetComponent<MeshRenderer>().shadowCastingMode);
        Assert.Equal(0.02f, stone.GetComponent<LODGroup>().GetLODs()[0].screenRelativeTransitionHeight);
        Assert.Equal(ShadowCastingMode.On, rock.GetComponent<MeshRenderer>().shadowCastingMode);
        Assert.Null(rock.GetComponent<LODGroup>());

        World.S.Perf.Value = PerfPreset.Off;
        w.Frames(0.1f);
        // Off gives the stone its shadow back and removes the added LODGroup.
        Assert.Equal(ShadowCastingMode.On, stone.GetComponent<MeshRenderer>().shadowCastingMode);
        Assert.Null(stone.GetComponent<LODGroup>());
    }

    [Fact]
    public void AutoRaisesTheLevelOnSlowFramesProbesDownOnHeadroomAndWaitsAfterANewPlayer()
    {
        var w = new World("[8 - Desempenho]\nMode = Auto").Start();
        // Twenty seconds of 1/30 s frames drive the level to 1.
        w.Frames(20f, 1f / 30f);
        Assert.Equal(1f, AutoController.Level);

        // Frames at 1/100 s leave headroom, so Auto probes the level down below 1.
        w.Frames(10f, 1f / 100f);
        float probed = AutoController.Level;
        Assert.True(probed < 1f);

        // After a local player appears, four seconds of slow frames leave the level unchanged.
        // Only the next four seconds raise it.
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        w.Frames(4f, 1f / 30f);
        Assert.Equal(probed, AutoController.Level);
        w.Frames(4f, 1f / 30f);
        Assert.True(AutoController.Level > probed);
    }

    [Fact]
    public void BenchmarkMeasuresTheFourModesAndPutsEverythingBack()
    {
        // The config is Custom at a render scale of 0.9, with a short warmup and measurement. The
        // debug environment is set beforehand so the test can check that the benchmark gives it
        // back.
        var w = new World("[8 - Desempenho]\nMode = Custom\nRenderScale = 0.9\n[9 - Benchmark]\nWarmupSeconds = 1\nMeasureSeconds = 3").Start();
        EnvMan.instance.m_debugEnv = "Rain";
        w.Press(KeyCode.LeftControl, KeyCode.F9);
        Assert.True(Benchmark.Running);
        // Sixty seconds of 0.1 s frames are enough for the run to finish on its own.
        w.Frames(60f, 0.1f);
        Assert.False(Benchmark.Running);

        // Exactly one run folder is expected. The "Lugar atual" row must hold one plain value pair
        // followed by three pairs marked (+0%).
        var folder = Directory.GetDirectories(Path.Combine(w.Root, "ValCelBenchmark")).Single();
        string report = File.ReadAllText(Path.Combine(folder, "resultados.md"));
        Assert.Matches(@"\| Lugar atual \| [\d.]+ / [\d.]+ \| [\d.]+ \(\+0%\) / [\d.]+ \| [\d.]+ \(\+0%\) / [\d.]+ \| [\d.]+ \(\+0%\) / [\d.]+ \|", report);
        Assert.Equal(4, Directory.GetFiles(folder, "*.png").Length);
        // Every setting and game state the run touched is back: the effect is enabled, the mode is
        // Custom, the scale is 0.9, god and ghost mode are off, the debug environment is Rain and
        // the HUD is not hidden.
        Assert.True(World.S.Enabled.Value);
        Assert.Equal(PerfPreset.Custom, World.S.Perf.Value);
        Assert.Equal(0.9f, World.S.RenderScale.Value);
        Assert.False(Player.m_localPlayer.InGodMode() || Player.m_localPlayer.InGhostMode());
        Assert.Equal("Rain", EnvMan.instance.m_debugEnv);
        Assert.False(Hud.instance.m_userHidden);

        w = new World().Start();
        // A second Ctrl+F9 during a run cancels it, and a report marked "(cancelado, parcial)" is
        // still written.
        w.Press(KeyCode.LeftControl, KeyCode.F9);
        w.Frames(2f, 0.1f);
        w.Press(KeyCode.LeftControl, KeyCode.F9);
        w.Frames(5f, 0.1f);
        Assert.False(Benchmark.Running);
        folder = Directory.GetDirectories(Path.Combine(w.Root, "ValCelBenchmark")).Single();
        Assert.Contains("(cancelado, parcial)", File.ReadAllText(Path.Combine(folder, "resultados.md")));
    }

    [Fact]
    public void TheBiomeTourVisitsEachBiomeTheWorldHasAndComesBack()
    {
        var w = new World("[9 - Benchmark]\nWarmupSeconds = 1\nMeasureSeconds = 3").Start();
        var start = new Vector3(100f, 40f, 200f);
        // The start position is recorded so the tour has to bring the player back to the same
        // spot.
        Player.m_localPlayer.transform.position = start;
        w.Press(KeyCode.LeftControl, KeyCode.F10);
        w.Frames(400f, 0.25f);
        Assert.False(Benchmark.Running);

        string report = File.ReadAllText(Directory.GetFiles(Path.Combine(w.Root, "ValCelBenchmark"), "resultados.md", SearchOption.AllDirectories).Single());
        // The report needs a row for each of the six listed biomes. The log states that no point
        // was found for the two missing ones.
        foreach (string biome in new[] { "Prado", "Floresta Negra", "Planicies", "Montanha", "Pantano", "Mistlands" })
            Assert.Contains($"| {biome} |", report);
        Assert.Contains("nenhum ponto de Ashlands", w.Log);
        Assert.Contains("nenhum ponto de Extremo Norte", w.Log);
        Assert.Equal(start, Player.m_localPlayer.transform.position);

        // Leaving the world mid-tour still puts the settings back and frees the benchmark.
        w = new World(World.PerfOff).Start();
        w.Press(KeyCode.LeftControl, KeyCode.F10);
        w.Frames(3f, 0.25f);
        // The player is destroyed mid-tour. The benchmark must still stop and the Enabled and Perf
        // settings must be back.
        UnityEngine.Object.Destroy(Player.m_localPlayer.gameObject);
        w.Frames(60f, 0.25f);
        Assert.False(Benchmark.Running);
        Assert.True(World.S.Enabled.Value);
        Assert.Equal(PerfPreset.Off, World.S.Perf.Value);
    }

    /// <summary>
    /// Sets AutoController.Level through reflection so each case starts from a chosen level,
    /// bypassing the controller's own stepping.
    /// </summary>
    private static void SetLevel(float level) => typeof(AutoController).GetProperty("Level").SetValue(null, level);

    /// <summary>
    /// Brings the controller to a known start: one 50-second frame, then the chosen level, then
    /// Settle(0).
    /// </summary>
    private static void Fresh(float level)
    {
        Engine.RunFrame(50f);
        SetLevel(level);
        AutoController.Settle(0f);
    }

    /// <summary>Waits, gives enough frames at this rate for the smoothed time to reach it, evaluates
    /// against 60 FPS and checks the level.</summary>
    private static void Evaluate(float wait, float fps, float level)
    {
        Engine.RunFrame(wait);
        // Only Tick is called here, 300 times, so no other frame work mixes into the smoothed
        // time.
        for (int i = 0; i < 300; i++)
            AutoController.Tick(1f / fps);
        AutoController.Evaluate(60f);
        Assert.Equal(level, AutoController.Level, 4);
    }

    [Fact]
    public void AutoStepsAreBoundedTheDeadBandHoldsAndAFailedProbeBlocksTheNext()
    {
        // The World is built for its setup only and is never started.
        new World();
        Fresh(0.5f);
        // From 0.5, 56.5 FPS against 60 raises the level by 0.05 to 0.55. At 20 FPS it rises only
        // 0.25 to 0.8, which shows the step is bounded. At 58 FPS it stays at 0.8 inside the dead
        // band.
        Evaluate(0f, 56.5f, 0.55f);
        Evaluate(2.1f, 20f, 0.8f);
        Evaluate(2.1f, 58f, 0.8f);

        Fresh(0.5f);
        // At 100 FPS the level probes down from 0.5 to 0.45, and 30 FPS then pushes it up to 0.7.
        // After that failed probe, 100 FPS at 2.1 s leaves it at 0.7. Only after 45 s does it
        // probe down again, to 0.65.
        Evaluate(0f, 100f, 0.45f);
        Evaluate(2.1f, 30f, 0.7f);
        Evaluate(2.1f, 100f, 0.7f);
        Evaluate(45f, 100f, 0.65f);
    }

    [Fact]
    public void AutoParamsSwitchUltraCullingAndShortGrassWithHysteresis()
    {
        // Ultra culling switches on at 0.7 and stays on at 0.6 on the way down, switching off only
        // at 0.5. Short grass switches on at 0.8, holds at 0.7 and is off again at 0.6.
        // SmallDistance is 60 while ultra culling is on and 120 otherwise.
        float[] levels = { 0.5f, 0.6f, 0.7f, 0.6f, 0.8f, 0.7f, 0.6f, 0.5f };
        bool[] ultraCull = { false, false, true, true, true, true, true, false };
        bool[] shortGrass = { false, false, false, false, true, true, false, false };
        for (int i = 0; i < levels.Length; i++)
        {
            SetLevel(levels[i]);
            var p = AutoController.Params();
            Assert.Equal(ultraCull[i] ? 60f : 120f, p.SmallDistance);
            Assert.Equal(shortGrass[i], p.ShortGrass);
        }
    }

    [Fact]
    public void SmallMeansPickedStonesWoodAndFlintHandBreakableTreesAndBushes()
    {
        var w = new World("[8 - Desempenho]\nMode = Custom\nNoSmallObjectShadows = true").Start();
        w.Frames(0.1f);
        GameObject Pickup(string name, string item)
        {
            var go = World.Spawn(name);
            go.AddComponent<Pickable>().m_itemPrefab = new GameObject(item);
            return go;
        }
        GameObject Breakable(string name, DestructibleType type, int tier = 0)
        {
            var go = World.Spawn(name);
            var d = go.AddComponent<Destructible>();
            d.m_destructibleType = type;
            d.m_minToolTier = tier;
            return go;
        }
        // The thistle is pickable but also a Tree destructible, and it is expected not to count as
        // small. The oak carries a TreeBase.
        var thistle = Pickup("Pickable_Thistle", "Thistle");
        thistle.AddComponent<Destructible>().m_destructibleType = DestructibleType.Tree;
        var oak = Breakable("Oak1", DestructibleType.Tree);
        oak.AddComponent<TreeBase>();
        // A shadow that ends up Off marks an object as small. Flint, the raspberry bush, Bush01 at
        // tier 0 and shrub_2 count as small. Coins, the thistle, Birch_small at tier 2, the oak,
        // the log, the stub and the rock do not.
        var cases = new (GameObject, bool)[]
        {
            (Pickup("Pickable_Flint", "Flint"), true), (Pickup("Pickable_Coins", "Coins"), false),
            (Pickup("RaspberryBush", "Raspberry"), true), (thistle, false),
            (Breakable("Bush01", DestructibleType.Tree), true), (Breakable("Birch_small", DestructibleType.Tree, 2), false),
            (oak, false), (Breakable("Beech_log", DestructibleType.Tree), false), (Breakable("Pine_Stub", DestructibleType.Tree), false),
            (Breakable("Rock_4", DestructibleType.Default), false), (Breakable("shrub_2", DestructibleType.Default), true),
        };
        w.Frames(0.1f);
        foreach (var (go, small) in cases)
            Assert.True(small == (go.GetComponent<MeshRenderer>().shadowCastingMode == ShadowCastingMode.Off), go.name);
    }
}
