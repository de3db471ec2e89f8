/*
 * Drives the performance mode through Update. When the mode is active, Update reads the effective
 * parameters and caps the global shadow and LOD settings and the sun light's shadow resolution. It
 * also scales clutter distance and amount, swaps tall grass for denser short grass, configures
 * SmallObjects and shortens camera layer cull distances. Each changed value is saved first, in a
 * Managed wrapper, a dictionary or an array, so RestoreAll can write the originals back; Update
 * calls RestoreAll whenever the mode is inactive. The sun light, clutter system and main camera
 * can be replaced by the game, so they are tracked by reference, and their saved state is rebound
 * when the instance changes. Grass is respawned around the camera after grass changes so they show
 * at once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimCelShading;

/// Optional performance mode: reduces the work the GPU does without showing it.
///  - renders 3D work to a smaller texture and upscales it to the screen (render scale);
///  - adjusts the game's own settings (shadow distance, cascades, resolution, LOD, grass);
///  - turns off the shadows of small objects that never affect the result (stones,
///    branches and the like).
///
/// When the mode is off (or disabled in the configuration) NOTHING is touched: the
/// original values are restored at the moment of changing.
internal static class PerformanceMode
{
    /// <summary>
    /// True only when the settings exist, the plugin is enabled and a preset other than Off is
    /// chosen; Update and the properties below all hang on it.
    /// </summary>
    public static bool Active
    {
        get
        {
            var s = Plugin.Settings;
            return s is not null && s.Enabled.Value && s.Perf.Value != PerfPreset.Off;
        }
    }

    /// Effective values: the chosen preset, or the ones the Auto controller is giving.
    public static PerfParams Current =>
        Plugin.Settings.Perf.Value == PerfPreset.Auto
            ? AutoController.Params()
            : PerfParams.FromConfig(Plugin.Settings);

    /// <summary>
    /// Clamped to 0.5–1 so the low-res target is never smaller than half the screen; RenderScaler
    /// treats 0.99 and up as full resolution.
    /// </summary>
    public static float RenderScale =>
        Active ? Mathf.Clamp(Current.RenderScale, 0.5f, 1f) : 1f;

    /// <summary>
    /// Zero when inactive, so the upscale pass adds no sharpening.
    /// </summary>
    public static float Sharpen => Active ? Current.Sharpen : 0f;

    // ---- game settings ----
    private static readonly Managed<float> ShadowDistance =
        new(() => QualitySettings.shadowDistance, v => QualitySettings.shadowDistance = v);
    /// <summary>
    /// Each wrapper captures its quality setting on the first Apply and hands it back in
    /// RestoreAll.
    /// </summary>
    private static readonly Managed<int> ShadowCascades =
        new(() => QualitySettings.shadowCascades, v => QualitySettings.shadowCascades = v);
    private static readonly Managed<ShadowResolution> ShadowRes =
        new(() => QualitySettings.shadowResolution, v => QualitySettings.shadowResolution = v);
    private static readonly Managed<ShadowProjection> ShadowProj =
        new(() => QualitySettings.shadowProjection, v => QualitySettings.shadowProjection = v);
    private static readonly Managed<float> LodBias =
        new(() => QualitySettings.lodBias, v => QualitySettings.lodBias = v);

    /// <summary>
    /// Bound to the directional light EnvMan reports; a different light gets a new wrapper after
    /// the old light's value is restored.
    /// </summary>
    private static Light _light;
    private static Managed<LightShadowResolution> _lightRes;
    /// <summary>
    /// The two grass wrappers below are bound to this instance and rebuilt when
    /// ClutterSystem.instance changes; they stay null while it is null.
    /// </summary>
    private static ClutterSystem _clutter;
    private static Managed<float> _grassDistance;
    private static Managed<float> _grassAmount;
    /// <summary>
    /// Lets the summary log appear once per activation; RestoreAll clears it.
    /// </summary>
    private static bool _logged;

    /// <summary>
    /// Meant to run every frame. Each call re-applies the caps from the saved base values, so a
    /// preset change takes effect at once without stacking on earlier reductions.
    /// </summary>
    public static void Update()
    {
        if (!Active) { RestoreAll(); return; }

        var s = Plugin.Settings;
        // When automatic, asks the Auto controller for this frame's values (it may adjust
        // the quality reductions depending on the framerate)
        if (s.Perf.Value == PerfPreset.Auto)
            AutoController.Evaluate(s.AutoTargetFps.Value);

        // These are caps: they only hold when below the game's value.
        var p = Current;

        // For example, a game value of 150 m with a cap of 60 gives 60, while a game value of 40
        // stays 40.
        ShadowDistance.Apply(b => Mathf.Min(b, p.ShadowDistance));
        ShadowCascades.Apply(b => Mathf.Min(b, p.Cascades));
        // The enums are compared as ints, so the lower resolution wins; for example, VeryHigh
        // against a Medium preset gives Medium.
        ShadowRes.Apply(b => (ShadowResolution)Mathf.Min((int)b, (int)p.ShadowRes));
        // Scaled by the preset's factor (below 1 switches to lower LODs earlier)
        LodBias.Apply(b => b * p.Lod);

        // Set regardless of the game's value; the original returns with the rest in RestoreAll.
        ShadowProj.Apply(_ => ShadowProjection.StableFit);

        var env = EnvMan.instance;
        var dir = env != null ? env.m_dirLight : null;
        // The old light's resolution is restored before _light moves on. The lambdas read the
        // _light field, so they always act on the current light.
        if (dir != _light)
        {
            if (_light != null) _lightRes?.Restore();
            _light = dir;
            _lightRes = dir != null
                ? new Managed<LightShadowResolution>(
                    () => _light.shadowResolution, v => _light.shadowResolution = v)
                : null;
        }
        // FromQualitySettings is left alone because it follows the already capped global
        // resolution; explicit per-light values are capped the same way.
        if (_light != null)
            _lightRes?.Apply(b => b == LightShadowResolution.FromQualitySettings
                ? b : (LightShadowResolution)Mathf.Min((int)b, (int)p.ShadowRes));

        // Grass and other clutter: by distance and amount
        var clutter = ClutterSystem.instance;
        // When the clutter system changes, new wrappers are bound to the new instance and the old
        // one is not written back.
        if (clutter != _clutter)
        {
            _clutter = clutter;
            _grassDistance = clutter != null
                ? new Managed<float>(() => _clutter.m_distance, v => _clutter.m_distance = v)
                : null;
            _grassAmount = clutter != null
                ? new Managed<float>(() => _clutter.m_amountScale, v => _clutter.m_amountScale = v)
                : null;
        }
        if (_clutter != null)
        {
            // Both factors scale the saved base values; for example, a base distance of 80 with
            // GrassDistance 0.5 gives 40.
            bool changed = _grassDistance.Apply(b => b * p.GrassDistance);
            changed |= _grassAmount.Apply(b => b * p.GrassDensity);
            // Grass already spawned would linger far away until the player passes by again
            if (changed) ResetGrassAround(_clutter);
        }

        // Tall grass off, short grass more dense
        UpdateShortGrass(p.ShortGrass);

        // Called every frame; SmallObjects only redoes its work when these options differ from the
        // previous call.
        SmallObjects.Configure(p.NoSmallShadows, p.SmallScreen);

        // Distance each decoration type stops drawing at (camera)
        UpdateLayerCull(p);

        // The log reads back the live QualitySettings, so it shows the values after the caps.
        if (!_logged)
        {
            _logged = true;
            Plugin.Log(
                $"Modo desempenho ({s.Perf.Value}): resolucao {RenderScale:P0}, " +
                $"sombras ate {QualitySettings.shadowDistance:0} m, " +
                $"cascatas {QualitySettings.shadowCascades}, qualidade {QualitySettings.shadowResolution}, " +
                $"LOD {QualitySettings.lodBias:0.00}");
        }
    }

    // ---- short grass: only the low grass, more dense ----

    // How much the short grass is boosted (also widens the area that is respawned)
    private const float ShortGrassBoost = 1.5f;
    /// <summary>
    /// Maps each changed clutter entry to its original enabled flag and amount; a non-empty map
    /// means the swap is in effect.
    /// </summary>
    private static readonly Dictionary<ClutterSystem.Clutter, KeyValuePair<bool, int>>
        GrassOrig = new();
    private static ClutterSystem _grassOwner;
    private static bool _grassListLogged;

    /// <summary>
    /// Lower-cased entry name plus prefab name, so "grass" and "short" can match in either one.
    /// </summary>
    private static string ClutterId(ClutterSystem.Clutter c) =>
        (c.m_name + " " + (c.m_prefab != null ? c.m_prefab.name : "")).ToLowerInvariant();

    /// Mode on: tall grass off, short grass boosted and in its biomes.
    /// Mode off (or a preset without it): everything restored as it was.
    private static void UpdateShortGrass(bool on)
    {
        var clutter = ClutterSystem.instance;
        // The clutter entries are the dictionary keys, so a new ClutterSystem makes them stale;
        // the saved originals are dropped without being written back.
        if (clutter != _grassOwner)
        {
            // New world (or the game rebuilt its clutter): the old references are invalid
            GrassOrig.Clear();
            _grassOwner = clutter;
        }
        if (clutter == null || clutter.m_clutter == null) return;

        if (!_grassListLogged)
        {
            _grassListLogged = true;
            var names = new List<string>();
            foreach (var c in clutter.m_clutter)
                names.Add($"{c.m_name} [{(c.m_prefab != null ? c.m_prefab.name : "-")}, {c.m_biome}, x{c.m_amount}" +
                          (c.m_enabled ? "" : ", off") + "]");
            Plugin.Log("Tipos de grama/vegetacao rasteira do jogo: " + string.Join("; ", names));
        }

        if (!on)
        {
            // Nothing saved means nothing was changed, so there is no respawn and no log.
            if (GrassOrig.Count == 0) return;
            foreach (var kv in GrassOrig)
            {
                kv.Key.m_enabled = kv.Value.Key;
                kv.Key.m_amount = kv.Value.Value;
            }
            GrassOrig.Clear();
            ResetGrassAround(clutter);
            Plugin.Log("Grama alta restaurada.");
            return;
        }

        // The swap is applied once per clutter system; later calls while it is on do nothing, so
        // the amount is not multiplied by 1.5 on every frame.
        if (GrassOrig.Count > 0) return;            // is already applied

        // Biomes where the short grass lives
        Heightmap.Biome shortGrassBiomes = 0;
        // Builds the union of the biomes of enabled short-grass entries; for example, Meadows |
        // Plains if each has one.
        foreach (var c in clutter.m_clutter)
        {
            var id = ClutterId(c);
            if (c.m_enabled && id.Contains("grass") && id.Contains("short"))
                shortGrassBiomes |= c.m_biome;
        }
        if (shortGrassBiomes == 0) return;          // game without the short grass: leave it alone

        var boosted = new List<string>();
        foreach (var c in clutter.m_clutter)
        {
            if (!c.m_enabled) continue;
            var id = ClutterId(c);
            if (!id.Contains("grass")) continue;

            bool isShort = id.Contains("short");

            // Tall grass is only switched off when all its biomes have short grass
            bool exclusiveToTargetBiome = (c.m_biome & ~shortGrassBiomes) == 0;

            // Skips two cases. Short grass outside those biomes is skipped. Tall grass is skipped
            // if it also grows in a biome without short grass, so no biome loses all its grass;
            // for example, tall grass in Meadows | BlackForest with short grass only in Meadows
            // stays.
            if (isShort ? (c.m_biome & shortGrassBiomes) == 0
                        : !exclusiveToTargetBiome)
                continue;

            // Both fields are saved before either changes, so restoring writes each one back.
            GrassOrig[c] = new KeyValuePair<bool, int>(c.m_enabled, c.m_amount);
            if (isShort)
            {
                // For example, an amount of 40 becomes 60; RoundToInt keeps the value integral.
                c.m_amount = Mathf.RoundToInt(c.m_amount * ShortGrassBoost);
                boosted.Add(c.m_name + " (mais densa)");
            }
            else
            {
                c.m_enabled = false;                 // tall grass entirely, where the short grass exists
                boosted.Add(c.m_name + " (desligada)");
            }
        }
        if (boosted.Count > 0)
        {
            ResetGrassAround(clutter);              // respawn everything right away with the new type
            Plugin.Log("So grama baixa: " + string.Join(", ", boosted));
        }
    }

    // ---- small decorations: a shorter draw distance than the game's ----

    private static Camera _cullCam;
    /// <summary>
    /// The camera's own distances, saved when it was bound. Each frame starts from a clone of this
    /// array, so shortened distances never stack.
    /// </summary>
    private static float[] _origCull;

    /// The small-object, item, effect and smoke layers stop being drawn at the preset's
    /// distances; without any of them the camera's original distances come back.
    private static void UpdateLayerCull(PerfParams p)
    {
        var cam = Camera.main;
        // For a different main camera, the old camera gets its distances back before the new
        // camera's distances are saved.
        if (cam != _cullCam)
        {
            RestoreLayerCull();
            _cullCam = cam;
            _origCull = cam != null ? cam.layerCullDistances : null;
        }

        if (cam == null || _origCull == null) return;

        // Builds the settings for this frame on a copy of the original distances
        var arr = (float[])_origCull.Clone();
        bool applied = false;
        // A layer name missing from the project, or a distance of 0 or less, leaves that layer
        // unchanged.
        applied |= SetLayer(arr, "Default_small", p.SmallDistance);
        applied |= SetLayer(arr, "item", p.ItemDistance);
        applied |= SetLayer(arr, "effect", p.EffectDistance);
        applied |= SetLayer(arr, "smoke", p.EffectDistance);

        // If no layer was set, the saved array is written back, so a preset without these
        // distances leaves the camera as it was.
        if (applied)
            cam.layerCullDistances = arr;
        else
            RestoreLayerCull();
    }

    private static bool SetLayer(float[] arr, string layer, float distance)
    {
        int i = LayerMask.NameToLayer(layer);
        if (i < 0 || distance <= 0f) return false;
        // A value of 0 in layerCullDistances means the camera's far plane, so the preset distance
        // replaces it. Otherwise the shorter distance wins; for example, 80 and 40 give 40.
        arr[i] = arr[i] > 0f ? Mathf.Min(arr[i], distance) : distance;
        return true;
    }

    private static void RestoreLayerCull()
    {
        if (_cullCam != null && _origCull != null)
            _cullCam.layerCullDistances = _origCull;
        // Unbound, so the distances are written back once and saved afresh on the next bind.
        _cullCam = null;
    }

    /// Respawns the grass near the camera so the changes apply right away.
    private static void ResetGrassAround(ClutterSystem clutter)
    {
        var cam = Camera.main;
        if (cam == null) return;
        // Covers the whole grass area, also the original one
        float dist = Mathf.Max(clutter.m_distance,
            _grassDistance != null ? _grassDistance.Base : 0f) * ShortGrassBoost + 10f;
        clutter.ResetGrass(cam.transform.position, dist);
    }

    /// <summary>
    /// Called on every frame while the mode is inactive. Each step returns early when nothing is
    /// saved, and the log appears only when some wrapper actually restored a value.
    /// </summary>
    public static void RestoreAll()
    {
        SmallObjects.Restore();
        RestoreLayerCull();
        UpdateShortGrass(false);
        bool any = ShadowDistance.Restore();
        any |= ShadowCascades.Restore();
        any |= ShadowRes.Restore();
        any |= LodBias.Restore();
        any |= ShadowProj.Restore();
        // Skipped when the light is gone, because the wrapper's lambdas read _light.
        if (_lightRes != null && _light != null) any |= _lightRes.Restore();
        // A non-null _clutter means both grass wrappers exist, since they are created together.
        if (_clutter != null)
        {
            bool grass = _grassDistance.Restore();
            grass |= _grassAmount.Restore();
            // Respawns the grass around with the original settings, otherwise
            // it only thins out with the player walking
            if (grass) ResetGrassAround(_clutter);
            any |= grass;
        }
        if (any) Plugin.Log("Modo desempenho desligado: configuracoes do jogo restauradas.");
        // Clearing this allows the summary log again on the next activation.
        _logged = false;
    }
}
