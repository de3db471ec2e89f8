/*
 * The plug-in's start, which the BepInEx loader adds to the game. Awake binds the settings, brings
 * the look and performance presets up to date, loads the shaders from the asset bundle beside the
 * plug-in, patches ZNetView.Awake and sends the shader globals; every settings change raises
 * SettingsVersion and sends them again. Update reads the shortcuts, puts CelCamera and RenderScaler
 * on the main camera, and drives the Auto controller, the performance mode and the small-object
 * queue, adding its own time to ModProfiler. Toon lighting and smooth textures follow the settings.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimCelShading;

[BepInPlugin(Id, "ValheimCelShading", "1.3.0")]
internal sealed class Plugin : BaseUnityPlugin
{
    public const string Id = "valcel.celshading";
    /// <summary>
    /// The asset bundle with the post, water-mask and toon lighting shaders, shipped beside the
    /// plug-in's assembly.
    /// </summary>
    private const string BundleFile = "valcelshaders";

    public static CelSettings Settings;
    /// <summary>
    /// Raised on every settings change; CelCamera rebuilds its buffers when it differs from the
    /// version they were built for.
    /// </summary>
    public static int SettingsVersion;
    /// <summary>
    /// Pass 0 outline, 1 paint, 2 grade, 3 composite and sharpen. Null when the bundle is missing,
    /// which leaves the effect passes off.
    /// </summary>
    public static Material PostMaterial;
    public static Material WaterMaskMaterial;

    private static ManualLogSource _log;
    private Shader _toonShader;
    private bool _toonSet;
    /// <summary>
    /// What held the deferred lighting shader before the toon one took it, put back when toon
    /// lighting goes off.
    /// </summary>
    private Shader _prevShader;
    private BuiltinShaderMode _prevMode;
    private bool _yieldLogged;
    /// <summary>
    /// Textures switched from Point to Bilinear, given Point back when smoothing goes off.
    /// </summary>
    private readonly List<Texture> _smoothed = new();
    private Player _player;

    private void Awake()
    {
        _log = Logger;
        Settings = new CelSettings(Config);
        // An older file gets the preset's current values; MaxFPS and Ultra hold their own values.
        if (Settings.PresetDataVersion.Value < CelSettings.CurrentPresetData)
            Settings.ApplyPreset(Settings.Preset.Value);
        Settings.ApplyPerfPreset(Settings.Perf.Value);
        Config.SettingChanged += OnSettingChanged;

        var bundle = AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), BundleFile));
        PostMaterial = bundle != null ? bundle.LoadAsset<Material>("ValCelPost") : null;
        WaterMaskMaterial = bundle != null ? bundle.LoadAsset<Material>("ValCelWaterMask") : null;
        _toonShader = bundle != null ? bundle.LoadAsset<Shader>("ValCelToonDeferred") : null;
        if (bundle == null)
            Log($"Shaders nao encontrados ({BundleFile}): efeitos de tela desligados.");

        new Harmony(Id).PatchAll();
        Settings.PushGlobals();
        UpdateLighting();
    }

    private void OnSettingChanged(object sender, SettingChangedEventArgs e)
    {
        if (e.ChangedSetting == Settings.Preset)
            Settings.ApplyPreset(Settings.Preset.Value);
        else if (e.ChangedSetting == Settings.Perf)
            Settings.ApplyPerfPreset(Settings.Perf.Value);
        else if (e.ChangedSetting == Settings.Enabled || e.ChangedSetting == Settings.SmoothTextures)
            UpdateTextures();
        SettingsVersion++;
        Settings.PushGlobals();
        UpdateLighting();
    }

    private void Update()
    {
        // Folds the previous frame, whose camera ticks are already added.
        ModProfiler.NextFrame();
        long t = Stopwatch.GetTimestamp();

        if (Settings.ToggleKey.Value.IsDown())
        {
            Settings.Enabled.Value = !Settings.Enabled.Value;
            Message(Settings.Enabled.Value ? "Cel shading ligado" : "Cel shading desligado");
        }
        if (Settings.BenchKey.Value.IsDown())
            Benchmark.Toggle(this, false);
        if (Settings.BenchTourKey.Value.IsDown())
            Benchmark.Toggle(this, true);

        // A new main camera (a world loaded) gets the effect.
        var cam = Camera.main;
        if (cam != null && cam.GetComponent<CelCamera>() == null)
        {
            cam.gameObject.AddComponent<CelCamera>();
            cam.gameObject.AddComponent<RenderScaler>();
            UpdateTextures();
            if (Settings.Diagnostics.Value)
                LogCamera(cam);
        }

        // Frames around a world being entered or left are not measured.
        if (Player.m_localPlayer != _player)
        {
            _player = Player.m_localPlayer;
            AutoController.Settle(5f);
        }
        AutoController.Tick(Time.unscaledDeltaTime);
        PerformanceMode.Update();
        SmallObjects.ProcessQueue();
        ModProfiler.Add(Stopwatch.GetTimestamp() - t);
    }

    /// <summary>
    /// The toon shader holds deferred lighting while the effect and toon lighting are on, unless
    /// another shader is already set and OverrideOtherLighting leaves it to that one.
    /// </summary>
    private void UpdateLighting()
    {
        const BuiltinShaderType deferred = BuiltinShaderType.DeferredShading;
        Shader other = _toonSet ? _prevShader : GraphicsSettings.GetCustomShader(deferred);
        bool on = _toonShader != null && Settings.Enabled.Value && Settings.ToonLighting.Value;
        if (on && other != null && !Settings.OverrideOtherLighting.Value)
        {
            on = false;
            if (!_yieldLogged)
                Log($"Outro shader de iluminacao deferred ativo ({other.name}): iluminacao toon desligada.");
            _yieldLogged = true;
        }
        if (on == _toonSet)
            return;

        if (on)
        {
            _prevShader = other;
            _prevMode = GraphicsSettings.GetShaderMode(deferred);
            GraphicsSettings.SetCustomShader(deferred, _toonShader);
            GraphicsSettings.SetShaderMode(deferred, BuiltinShaderMode.UseCustom);
        }
        else
        {
            GraphicsSettings.SetCustomShader(deferred, _prevShader);
            GraphicsSettings.SetShaderMode(deferred, _prevMode);
        }
        _toonSet = on;
    }

    private void UpdateTextures()
    {
        if (Settings.Enabled.Value && Settings.SmoothTextures.Value)
        {
            foreach (var tex in Resources.FindObjectsOfTypeAll<Texture>())
            {
                if (tex.filterMode != FilterMode.Point)
                    continue;
                tex.filterMode = FilterMode.Bilinear;
                _smoothed.Add(tex);
            }
            return;
        }
        foreach (var tex in _smoothed)
            if (tex != null)
                tex.filterMode = FilterMode.Point;
        _smoothed.Clear();
    }

    private void LogCamera(Camera cam)
    {
        var shader = GraphicsSettings.GetShaderMode(BuiltinShaderType.DeferredShading) == BuiltinShaderMode.UseCustom
            ? GraphicsSettings.GetCustomShader(BuiltinShaderType.DeferredShading) : null;
        string lighting = shader == null ? "do jogo" : shader == _toonShader ? "toon do mod" : shader.name;
        Log($"Diagnostico: camera {cam.name}, caminho {cam.renderingPath}, HDR {cam.allowHDR}, " +
            $"alvo {(cam.targetTexture != null ? cam.targetTexture.name : "tela")}, profundidade {cam.depthTextureMode}; " +
            $"iluminacao deferred: {lighting}; shaders do mod {(PostMaterial != null ? "carregados" : "nao carregados")}");
    }

    public static void Log(string text) => _log.LogInfo(text);

    /// <summary>Shows the text in the centre of the screen when the game's message HUD exists.</summary>
    public static void Message(string text)
    {
        if (MessageHud.instance != null)
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, text);
    }
}
