// The plug-in's start, look presets, shortcut, globals, camera effect, toon lighting, smooth
// textures and diagnostics, each through Plugin added to a stand-in world.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;
using ValheimCelShading;
using Xunit;

namespace Tests;

public class PluginTests
{
    private const BuiltinShaderType Deferred = BuiltinShaderType.DeferredShading;

    [Fact]
    public void StartWritesEveryKeyAndBringsAnOldPresetUpToDate()
    {
        var w = new World().Start();
        string text = File.ReadAllText(w.ConfigFile);
        // Counts the ConfigEntry fields of CelSettings by reflection and expects one "key = " line
        // for each, so a setting that is never written makes the test fail. Seven section headers
        // are expected.
        int entries = typeof(CelSettings).GetFields().Count(f => f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(ConfigEntry<>));
        Assert.Equal(entries, Regex.Matches(text, @"^\w+ = ", RegexOptions.Multiline).Count);
        Assert.Equal(7, Regex.Matches(text, @"^\[\d - .+\]$", RegexOptions.Multiline).Count);

        // A Painterly preset saved with data version 0 gets the current look values, and version 6
        // is written back to the file.
        w = new World("[1 - Geral]\nPreset = Painterly\nPresetDataVersion = 0").Start();
        Assert.True(World.S.Paint.Value);
        Assert.Equal(0.45f, World.S.OutlineStrength.Value);
        Assert.Equal(6, World.S.PresetDataVersion.Value);
        Assert.Contains("PresetDataVersion = 6", File.ReadAllText(w.ConfigFile));
    }

    [Fact]
    public void APresetChangeRewritesTheLookAndCustomLeavesIt()
    {
        new World().Start();
        // Choosing CelClassic rewrites the outline colour and width at once, without any frames
        // running.
        World.S.Preset.Value = CelPreset.CelClassic;
        Assert.Equal(new Color(0.05f, 0.05f, 0.08f), World.S.OutlineColor.Value);
        Assert.Equal(1.5f, World.S.OutlineWidth.Value);

        World.S.OutlineWidth.Value = 2f;
        // Switching to Custom keeps the hand-set width of 2, and the strength stays at 1.
        World.S.Preset.Value = CelPreset.Custom;
        Assert.Equal(2f, World.S.OutlineWidth.Value);
        Assert.Equal(1f, World.S.OutlineStrength.Value);
    }

    [Fact]
    public void CtrlF8TurnsTheEffectOffAndOnAgain()
    {
        var w = new World(World.PerfOff).Start();
        w.Frames(0.1f);
        Assert.True(w.Has(CameraEvent.BeforeImageEffectsOpaque, "ValCel Outline"));

        w.Press(KeyCode.LeftControl, KeyCode.F8);
        Assert.False(World.S.Enabled.Value);
        w.Frames(0.1f);
        // With the effect off, no command buffers remain on the camera and the screen shows the
        // bare camera with no post pass.
        Assert.Empty(w.Camera.GetCommandBuffers(CameraEvent.BeforeImageEffectsOpaque));
        Assert.Equal("Main Camera", Engine.ScreenText);

        // F8 without Control changes nothing.
        w.Press(KeyCode.F8);
        Assert.False(World.S.Enabled.Value);
        w.Press(KeyCode.LeftControl, KeyCode.F8);
        w.Frames(0.1f);
        Assert.True(World.S.Enabled.Value);
        Assert.True(w.Has(CameraEvent.BeforeImageEffectsOpaque, "ValCel Outline"));
    }

    [Fact]
    public void ASettingsChangeReachesTheGlobals()
    {
        new World().Start();
        // The alpha of the global outline colour carries the outline strength, and the new value
        // reaches the global without any frame running.
        World.S.OutlineStrength.Value = 0.3f;
        Assert.Equal(0.3f, Shader.GetGlobalColor("_ValCel_OutlineColor").a);
    }

    [Fact]
    public void TheCameraEffectBuildsItsBuffersAndChainsPaintAndGrade()
    {
        var w = new World(World.PerfOff);
        // The water is created before Start so that the water mask buffer is built.
        var water = w.Water();
        w.Start().Frames(0.1f);
        Assert.True(w.Has(CameraEvent.BeforeImageEffectsOpaque, "ValCel Outline"));
        Assert.True(w.Has(CameraEvent.BeforeImageEffects, "ValCel WaterMask"));
        Assert.Equal("ValCelPost[2](Main Camera)", Engine.ScreenText);

        World.S.Paint.Value = true;
        w.Frames(0.1f);
        // Paint adds pass 1 inside pass 2.
        Assert.Equal("ValCelPost[2](ValCelPost[1](Main Camera))", Engine.ScreenText);

        World.S.ColorGrade.Value = false;
        w.Frames(0.1f);
        Assert.False(w.Has(CameraEvent.BeforeImageEffects, "ValCel WaterMask"));
        // Turning colour grading off removes pass 2 and the water mask buffer.
        Assert.Equal("ValCelPost[1](Main Camera)", Engine.ScreenText);

        World.S.ColorGrade.Value = true;
        water.m_waterSurface.enabled = false;
        // Once the only water surface is disabled, the mask buffer is still absent after six
        // seconds of frames.
        w.Frames(6f);
        Assert.False(w.Has(CameraEvent.BeforeImageEffects, "ValCel WaterMask"));
    }

    [Fact]
    public void WithoutTheBundleThePluginStartsAndTheImageIsUntouched()
    {
        // The bundle is moved away and always put back in finally, so that later tests still find
        // it.
        File.Move(World.Bundle, World.Bundle + ".away");
        try
        {
            var w = new World().Start();
            w.Frames(0.1f);
            Assert.Contains("Shaders nao encontrados", w.Log);
            Assert.Equal("Main Camera", Engine.ScreenText);
            Assert.Null(GraphicsSettings.GetCustomShader(Deferred));
        }
        finally
        {
            File.Move(World.Bundle + ".away", World.Bundle);
        }
    }

    [Fact]
    public void ToonLightingHoldsTheDeferredShaderWhileOn()
    {
        var w = new World().Start();
        // While on, the plug-in holds the deferred shading slot with its own shader and the
        // UseCustom mode.
        Assert.Equal("ValCelToonDeferred", GraphicsSettings.GetCustomShader(Deferred).name);
        Assert.Equal(BuiltinShaderMode.UseCustom, GraphicsSettings.GetShaderMode(Deferred));

        w.Press(KeyCode.LeftControl, KeyCode.F8);
        // Ctrl+F8 hands the slot back to the built-in shader.
        Assert.Null(GraphicsSettings.GetCustomShader(Deferred));
        Assert.Equal(BuiltinShaderMode.UseBuiltin, GraphicsSettings.GetShaderMode(Deferred));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AnotherModsLightingShaderIsTakenOverOnlyWhenOverrideIsOn(bool overrideOther)
    {
        var w = new World($"[2 - Iluminacao Toon]\nOverrideOtherLighting = {overrideOther}");
        var other = AssetBundle.LoadFromFile(World.Bundle).LoadAsset<Shader>("OtherLighting");
        // Another shader is installed before Start to act as another mod's lighting.
        GraphicsSettings.SetCustomShader(Deferred, other);
        GraphicsSettings.SetShaderMode(Deferred, BuiltinShaderMode.UseCustom);
        w.Start();
        Assert.Equal(overrideOther ? "ValCelToonDeferred" : "OtherLighting", GraphicsSettings.GetCustomShader(Deferred).name);
        // When override is off, the other shader stays and the log names it.
        Assert.Equal(!overrideOther, w.Log.Contains("OtherLighting"));

        World.S.ToonLighting.Value = false;
        // Turning toon lighting off leaves the other shader and the UseCustom mode in place in
        // both cases.
        Assert.Equal(other, GraphicsSettings.GetCustomShader(Deferred));
        Assert.Equal(BuiltinShaderMode.UseCustom, GraphicsSettings.GetShaderMode(Deferred));
    }

    [Fact]
    public void PointTexturesTurnBilinearWhileSmoothingIsOn()
    {
        var w = new World();
        var point = new Texture2D(4, 4) { filterMode = FilterMode.Point };
        var trilinear = new Texture2D(4, 4) { filterMode = FilterMode.Trilinear };
        w.Start().Frames(0.1f);
        // A Point texture created before Start becomes Bilinear. Ctrl+F8 returns it to Point and
        // turning back on smooths it again. The Trilinear texture is never touched.
        Assert.Equal(FilterMode.Bilinear, point.filterMode);

        w.Press(KeyCode.LeftControl, KeyCode.F8);
        Assert.Equal(FilterMode.Point, point.filterMode);
        w.Press(KeyCode.LeftControl, KeyCode.F8);
        Assert.Equal(FilterMode.Bilinear, point.filterMode);
        Assert.Equal(FilterMode.Trilinear, trilinear.filterMode);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void DiagnosticsLogTheCameraOnlyWhenOn(bool on)
    {
        var w = new World($"[1 - Geral]\nDiagnostics = {on}").Start();
        // The deferred path is set after Start. The camera line appears in the log only when
        // Diagnostics is on.
        w.Camera.renderingPath = RenderingPath.DeferredShading;
        w.Frames(0.02f);
        Assert.Equal(on, w.Log.Contains("camera Main Camera, caminho DeferredShading, HDR True, alvo tela"));
        if (on) Assert.Contains("iluminacao deferred: toon do mod; shaders do mod carregados", w.Log);
    }
}
