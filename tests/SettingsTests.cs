// Rules of the first commit that need no start: Managed, presets, globals and PerfParams.
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using ValheimCelShading;
using Xunit;

namespace Tests;

public class SettingsTests
{
    /// <summary>
    /// Each call makes its own temporary folder, so every test starts from a config file no other
    /// test has touched; the second ConfigFile argument saves the defaults at once, which gives the
    /// Painterly test a file on disk to compare against.
    /// </summary>
    private static (ConfigFile, CelSettings) NewSettings(out string path)
    {
        path = Path.Combine(Directory.CreateTempSubdirectory("valcel").FullName, "test.cfg");
        var cfg = new ConfigFile(path, true);
        return (cfg, new CelSettings(cfg));
    }

    [Fact]
    public void ManagedAppliesFromTheBaseAdoptsTheGamesValueAndLeavesItOnRestore()
    {
        float value = 100f;
        var m = new Managed<float>(() => value, v => value = v);
        Assert.True(m.Apply(b => b * 0.5f));
        Assert.False(m.Apply(b => b * 0.5f));
        Assert.Equal(50f, value);

        value = 80f;
        m.Apply(b => b * 0.5f);
        Assert.Equal(40f, value);
        Assert.True(m.Restore());
        Assert.Equal(80f, value);

        m.Apply(b => b * 0.5f);
        value = 70f;
        Assert.False(m.Restore());
        Assert.Equal(70f, value);
    }

    [Fact]
    public void PainterlyIsWrittenInOneSaveAndCustomChangesNoLookEntry()
    {
        var (cfg, s) = NewSettings(out string path);
        string before = File.ReadAllText(path);
        bool savedDuring = false;
        // The file is reread on every single setting change, so any save in the middle of the
        // preset shows up as a difference from the text saved at creation.
        cfg.SettingChanged += (_, _) => savedDuring |= File.ReadAllText(path) != before;

        s.ApplyPreset(CelPreset.Painterly);
        Assert.False(savedDuring);
        Assert.True(cfg.SaveOnConfigSet);
        Assert.True(s.Paint.Value);
        Assert.Equal(0.45f, s.OutlineStrength.Value);
        Assert.Equal(6, s.PresetDataVersion.Value);
        Assert.Contains("PresetDataVersion = 6", File.ReadAllText(path));

        s.OutlineWidth.Value = 3f;
        // Custom must leave every entry as it is, including the hand-set width and the Paint flag
        // turned on by Painterly.
        s.ApplyPreset(CelPreset.Custom);
        Assert.Equal(3f, s.OutlineWidth.Value);
        Assert.True(s.Paint.Value);
    }

    [Fact]
    public void GlobalsPackStrengthAsAlphaAndKeepFadeStartBelowEnd()
    {
        var (_, s) = NewSettings(out _);
        s.ShadowFill.Value = 0.35f;
        s.OutlineFadeStart.Value = 100f;
        // Start 100 is past end 80, so the pushed start is clamped to 79, one below the end;
        // later, 25 is already below 80 and passes through unchanged.
        s.OutlineFadeEnd.Value = 80f;
        s.PushGlobals();
        // The alpha of the shadow colour carries the ShadowFill value 0.35.
        Assert.Equal(new Color(0.45f, 0.5f, 0.85f, 0.35f), Shader.GetGlobalColor("_ValCel_ShadowColor"));
        Assert.Equal(79f, Shader.GetGlobalFloat("_ValCel_OutlineFadeStart"));

        s.OutlineFadeStart.Value = 25f;
        s.PushGlobals();
        Assert.Equal(25f, Shader.GetGlobalFloat("_ValCel_OutlineFadeStart"));
    }

    [Fact]
    public void PerfParamsToConfigAndFromConfigGiveBackWhatTheyRead()
    {
        var (_, s) = NewSettings(out _);
        PerfParams.Ultra.ToConfig(s);
        var read = PerfParams.FromConfig(s);
        // Reflection covers every public instance field, so a field added to PerfParams is checked
        // without changing this test.
        foreach (var f in typeof(PerfParams).GetFields(BindingFlags.Instance | BindingFlags.Public))
            Assert.Equal(f.GetValue(PerfParams.Ultra), f.GetValue(read));
    }
}
