/*
 * Two fixed presets, MaxFPS and Ultra, bundle render scale, shadow, detail, grass and culling
 * values, and PerfParams converts such bundles to and from the user's CelSettings entries.
 * AutoController keeps a smoothed frame time through Tick, moves a 0–1 Level toward a target FPS
 * in Evaluate, and Params blends the two presets by that Level; Settle must follow a scene change
 * so stale frames are ignored. Benchmark runs as a coroutine: it saves player, weather, time and
 * HUD state, optionally teleports to each biome found by a world-generator grid scan, measures
 * each of four modes with the mod profiler, then restores everything and writes a Markdown report
 * beside its screenshots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimCelShading;

/// <summary>
/// Performance modes, in the order of the Mode description.
/// </summary>
internal enum PerfPreset { Off, MaxFPS, Ultra, Auto, Custom }

/// <summary>
/// One set of quality knobs; the field defaults describe full quality, and each static preset
/// overrides only the fields it names.
/// </summary>
internal sealed class PerfParams
{
    public float RenderScale = 1.0f;
    public float Sharpen = 0.4f;
    public float ShadowDistance = 1000f;
    public int Cascades = 4;
    public ShadowResolution ShadowRes = ShadowResolution.VeryHigh;
    public float Lod = 1f;
    public float GrassDistance = 1f;
    public float GrassDensity = 1f;

    /// <summary>
    /// Lighter preset and the Level 0 end of the blend: it keeps more shadow distance, LOD and
    /// grass than Ultra but still lowers render scale and shadow quality.
    /// </summary>
    public static readonly PerfParams MaxFPS = new()
    {
        RenderScale = 0.70f, Sharpen = 0.55f,
        ShadowDistance = 45f, Cascades = 1, ShadowRes = ShadowResolution.Low,
        Lod = 0.60f, GrassDistance = 0.90f, GrassDensity = 0.70f,
        NoSmallShadows = true, ShortGrass = false,
        SmallScreen = 0.010f, SmallDistance = 120f, ItemDistance = 60f, EffectDistance = 150f,
    };

    /// <summary>
    /// Heaviest preset and the Level 1 end of the blend; its render scale matches MaxFPS, so the
    /// two differ in sharpen, shadow distance, LOD, grass and culling distances.
    /// </summary>
    public static readonly PerfParams Ultra = new()
    {
        RenderScale = 0.70f, Sharpen = 0.60f,
        ShadowDistance = 35f, Cascades = 1, ShadowRes = ShadowResolution.Low,
        Lod = 0.50f, GrassDistance = 1f, GrassDensity = 1f,
        NoSmallShadows = true, ShortGrass = true,
        SmallScreen = 0.020f, SmallDistance = 60f, ItemDistance = 40f, EffectDistance = 90f,
    };

    public bool NoSmallShadows;
    public bool ShortGrass;
    public float SmallScreen;
    public float SmallDistance;
    public float ItemDistance;
    public float EffectDistance;

    /// <summary>
    /// Only MaxFPS and Ultra map to fixed values; every other preset yields null, so callers must
    /// handle null.
    /// </summary>
    public static PerfParams For(PerfPreset p) => p == PerfPreset.MaxFPS ? MaxFPS : p == PerfPreset.Ultra ? Ultra : null;

    /// <summary>
    /// Snapshots the current config entries into a new instance; paired with ToConfig so the
    /// benchmark can put a Custom setup back exactly.
    /// </summary>
    public static PerfParams FromConfig(CelSettings s) => new()
    {
        RenderScale = s.RenderScale.Value, Sharpen = s.Sharpen.Value,
        ShadowDistance = s.ShadowDistanceCap.Value, Cascades = s.ShadowCascades.Value, ShadowRes = s.ShadowQuality.Value,
        Lod = s.LodMultiplier.Value, GrassDistance = s.GrassDistance.Value, GrassDensity = s.GrassDensity.Value,
        NoSmallShadows = s.NoSmallObjectShadows.Value, ShortGrass = s.ShortGrassOnly.Value,
        SmallScreen = s.SmallObjectScreenSize.Value, SmallDistance = s.SmallObjectDistance.Value,
        ItemDistance = s.ItemDistance.Value, EffectDistance = s.EffectDistance.Value,
    };

    /// <summary>
    /// Exact inverse of FromConfig: every field goes back to the entry it was read from, through
    /// each entry's Value setter.
    /// </summary>
    public void ToConfig(CelSettings s)
    {
        s.RenderScale.Value = RenderScale; s.Sharpen.Value = Sharpen;
        s.ShadowDistanceCap.Value = ShadowDistance; s.ShadowCascades.Value = Cascades; s.ShadowQuality.Value = ShadowRes;
        s.LodMultiplier.Value = Lod; s.GrassDistance.Value = GrassDistance; s.GrassDensity.Value = GrassDensity;
        s.NoSmallObjectShadows.Value = NoSmallShadows; s.ShortGrassOnly.Value = ShortGrass;
        s.SmallObjectScreenSize.Value = SmallScreen; s.SmallObjectDistance.Value = SmallDistance;
        s.ItemDistance.Value = ItemDistance; s.EffectDistance.Value = EffectDistance;
    }
}

/// <summary>
/// All state is static, so one controller serves the whole game: Tick feeds it every frame,
/// Evaluate moves Level, and Params reads Level.
/// </summary>
internal static class AutoController
{
    /// <summary>
    /// 0 means pure MaxFPS values and 1 pure Ultra; it starts partway in, at 0.3.
    /// </summary>
    public static float Level { get; private set; } = 0.3f;
    /// <summary>
    /// Inverts the smoothed frame time, so an average of 0.0125 s reads as 80 FPS; it reports 0
    /// until the first sample.
    /// </summary>
    public static float SmoothedFps => _ema > 0 ? 1f / _ema : 0;

    /// <summary>
    /// Moving average of frame time in seconds; -1 marks no sample yet, which Evaluate treats as
    /// not ready.
    /// </summary>
    private static float _ema = -1f;
    /// <summary>
    /// Start of the current streak at or above target minus 1 FPS, or -1 when there is none.
    /// </summary>
    private static float _goodSince = -1f;
    private static float _cooldownUntil;
    /// <summary>
    /// Start of a trial 0.05 drop in Level, or -1 when no probe is running; _probeBlockUntil is the
    /// earliest time a new probe may start after one failed.
    /// </summary>
    private static float _probeStart = -1f;
    private static float _probeBlockUntil;
    private static float _ignoreUntil;
    /// <summary>
    /// Starts far in the past so the first Level change is always logged.
    /// </summary>
    private static float _lastLog = -100f;
    // Trigger hysteresis: Ultra culling switches ON once Level passes 0.66 and only drops back OFF
    // below 0.56, so a routing decision can't flicker when Level hovers near a threshold.
    private static bool _ultraCull;
    /// <summary>
    /// Grass routing uses its own, wider band: on at 0.8 or above, off at 0.6 or below.
    /// </summary>
    private static bool _shortGrass;

    public static void Tick(float dt)
    {
        // Drops samples from pauses, hitches over half a second and a zero time scale, so a
        // loading stall cannot drag the average.
        if (dt <= 0f || dt > 0.5f || Time.timeScale <= 0f) return;
        // The first sample seeds the average; after that each frame moves it 5% toward the new
        // time, so a sudden change takes dozens of frames to show fully.
        _ema = _ema < 0f ? dt : Mathf.Lerp(_ema, dt, 0.05f);
    }

    // Frame time right after a level change is invalid: the yellow model flash renders two frames
    // in one Update and old/new scene costs hit the same frame.
    public static void Settle(float seconds)
    {
        // Clearing the average also blocks Evaluate until Tick has fresh samples, and resetting
        // the streak and probe timers stops an old streak from starting a probe.
        _ignoreUntil = Time.realtimeSinceStartup + seconds;
        _ema = -1f;
        _goodSince = -1f;
        _probeStart = -1f;
    }

    /// <summary>
    /// Takes the target FPS; does nothing while settling or in cooldown, before the first sample,
    /// or when there is no local player.
    /// </summary>
    public static void Evaluate(float target)
    {
        float now = Time.realtimeSinceStartup;
        if (_ema < 0f || now < _ignoreUntil || now < _cooldownUntil || Player.m_localPlayer == null) return;
        float fps = SmoothedFps;

        // More than 3 FPS below target: a running probe counts as failed and Level rises in
        // proportion to the miss.
        if (fps < target - 3f)
        {
            if (_probeStart >= 0f)
            {
                _probeStart = -1f;
                _probeBlockUntil = now + 45f;   // a probe failed: retry only in 45s
            }

            // With target 60 and 45 FPS the miss is 0.25, times 0.6 gives a step of 0.15; at 56
            // FPS the raw 0.04 is lifted to the 0.05 floor, and no step exceeds 0.25.
            float miss = (target - fps) / target;
            SetLevel(Level + Mathf.Clamp(miss * 0.6f, 0.05f, 0.25f), now, fps, target);
            _goodSince = -1;
        }
        else if (fps >= target - 1f)
        {
            if (_goodSince < 0f) _goodSince = now;
            // A probe still holding after 6 seconds counts as accepted and is cleared, which
            // allows the next probe.
            if (_probeStart >= 0f && now - _probeStart > 6f) _probeStart = -1f;

            // Example: 70 FPS against 60 gives a margin of 0.167, above 0.12, so a probe may start
            // without waiting 8 seconds for stability.
            float margin = (fps - target) / target;
            bool settled = now - _goodSince > 8f;
            // Probe only on clear FPS headroom (more than 12% above target) or prolonged stability.
            if (Level > 0f && _probeStart < 0f && now >= _probeBlockUntil && (margin > 0.12f || settled))
            {
                // Restarting the streak means a further probe needs fresh headroom or another 8
                // seconds; the Level > 0 check keeps probes from pushing below 0.
                _probeStart = now;
                _goodSince = now;
                SetLevel(Level - 0.05f, now, fps, target);
            }
        }
        else
        {
            // In the dead band from target minus 3 up to target minus 1 Level is left alone and
            // only the good streak restarts, which keeps Level from oscillating.
            _goodSince = -1;
        }
    }

    private static void SetLevel(float level, float now, float fps, float target)
    {
        // Because clamping comes first, a push past 0 or 1 that lands on the current Level is
        // dropped by the 0.001 check and starts no cooldown.
        level = Mathf.Clamp01(level);
        if (Mathf.Abs(level - Level) < 0.001f) return;
        Level = level;
        _cooldownUntil = now + 2.0f;   // let the system settle before adjusting again

        // Logs at most once every 10 seconds; changes made in between still apply but go
        // unreported.
        if (now - _lastLog > 10f)
        {
            _lastLog = now;
            Plugin.Log($"Auto: {fps:0} FPS (meta {target:0}) -> nivel {Level:P0}");
        }
    }

    /// <summary>
    /// Rounds to the nearest multiple of step, e.g. 42 with step 5 gives 40.
    /// </summary>
    private static float Step(float v, float step) => Mathf.Round(v / step) * step;

    /// <summary>
    /// Builds a fresh instance on each call: the continuous knobs are blended linearly from MaxFPS
    /// at Level 0 to Ultra at Level 1 and snapped to steps, while cascades, shadow resolution and
    /// NoSmallShadows always take Ultra's values.
    /// </summary>
    public static PerfParams Params()
    {
        float u = Level;
        PerfParams mf = PerfParams.MaxFPS, ul = PerfParams.Ultra;

        // Hysteresis on the two routing decisions (grass culling on/off, Ultra small-object
        // distances): without it a Level hovering near a threshold keeps flipping them.
        if (!_ultraCull && u > 0.66f) _ultraCull = true;
        if (_ultraCull && u < 0.56f) _ultraCull = false;
        if (!_shortGrass && u >= 0.8f) _shortGrass = true;
        if (_shortGrass && u <= 0.6f) _shortGrass = false;

        // Culling distances are not blended; they are taken whole from the one preset that the
        // hysteresis flag selects.
        PerfParams s = _ultraCull ? ul : mf;
        // Example at Level 0.3: shadow distance 45 toward 35 gives 42, snapped to 40; LOD 0.60
        // toward 0.50 gives 0.57, snapped to 0.55; render scale stays 0.70 because both ends
        // match.
        return new PerfParams
        {
            RenderScale = Step(Mathf.Lerp(mf.RenderScale, ul.RenderScale, u), 0.05f),
            Sharpen = Mathf.Lerp(mf.Sharpen, ul.Sharpen, u),
            ShadowDistance = Step(Mathf.Lerp(mf.ShadowDistance, ul.ShadowDistance, u), 5f),
            Cascades = ul.Cascades, ShadowRes = ul.ShadowRes,
            Lod = Step(Mathf.Lerp(mf.Lod, ul.Lod, u), 0.05f),
            GrassDistance = _shortGrass ? ul.GrassDistance : mf.GrassDistance,
            GrassDensity = _shortGrass ? ul.GrassDensity : mf.GrassDensity,
            NoSmallShadows = true, ShortGrass = _shortGrass,
            SmallScreen = s.SmallScreen, SmallDistance = s.SmallDistance,
            ItemDistance = s.ItemDistance, EffectDistance = s.EffectDistance,
        };
    }
}

/// <summary>
/// Only one run exists at a time; Running and _cancel are shared between the Toggle path and the
/// coroutine.
/// </summary>
internal static class Benchmark
{
    public static bool Running { get; private set; }
    /// <summary>
    /// The coroutine only polls this flag between waits and frames, so a cancel takes effect at its
    /// next check rather than at once.
    /// </summary>
    private static bool _cancel;

    // Biomes in a fixed route order; centers resolve from the world's own noise,
    // so any world/seed gets the same tour.
    private static readonly Heightmap.Biome[] Tour =
    {
        Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Plains, Heightmap.Biome.Mountain,
        Heightmap.Biome.Swamp, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth,
    };
    // Display names, in the same order as Tour.
    private static readonly string[] BiomeNames =
        { "Prado", "Floresta Negra", "Planicies", "Montanha", "Pantano", "Mistlands", "Ashlands", "Extremo Norte" };

    /// <summary>
    /// A call during a run only requests cancellation, and the tour flag is then ignored.
    /// </summary>
    public static void Toggle(Plugin plugin, bool tour)
    {
        if (Running) { _cancel = true; Plugin.Message("Benchmark: cancelando..."); return; }
        if (Player.m_localPlayer == null) { Plugin.Message("Benchmark: entre num mundo primeiro."); return; }
        plugin.StartCoroutine(Run(tour));
    }

    /// <summary>
    /// Declaration order drives both the measuring loop and the report columns, whose headers
    /// assume Vanilla, MaxFPS, Ultra, Auto.
    /// </summary>
    private enum Mode { Vanilla, MaxFPS, Ultra, Auto }

    /// <summary>
    /// One measurement: average FPS, 1% low FPS, and the mod's average and peak cost in
    /// milliseconds per frame.
    /// </summary>
    private sealed class Result
    {
        public string Place;
        public Mode Mode;
        public float Avg;
        public float Low1;
        public float ModMs;
        public float ModPeakMs;
    }

    /// <summary>
    /// Everything the run changes is captured before the loop and restored after it, whether the
    /// run finished, was cancelled, lost its player or threw.
    /// </summary>
    private static IEnumerator Run(bool tour)
    {
        Running = true;
        _cancel = false;

        var s = Plugin.Settings;
        var player = Player.m_localPlayer;
        var env = EnvMan.instance;
        bool origEnabled = s.Enabled.Value;
        PerfPreset origPerf = s.Perf.Value;
        var origPerfValues = PerfParams.FromConfig(s);
        bool origGod = player.InGodMode();
        bool origGhost = player.InGhostMode();
        Vector3 startPos = player.transform.position;
        Quaternion startRot = player.transform.rotation;
        // Without an environment manager the saved debug values fall back to off, zero and empty.
        bool origDebugTod = env != null && env.m_debugTimeOfDay;
        float origDebugTime = env != null ? env.m_debugTime : 0f;
        string origForceEnv = env != null ? env.m_debugEnv : "";
        var hud = Hud.instance;
        bool origHudHidden = hud != null && hud.m_userHidden;

        // Each run gets its own timestamped folder, which holds both the screenshots and the
        // report.
        string folder = System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "ValCelBenchmark",
            DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss"));
        System.IO.Directory.CreateDirectory(folder);

        var results = new List<Result>();
        float warmup = s.BenchWarmup.Value, measure = s.BenchSeconds.Value;

        Plugin.Log($"Benchmark iniciado ({(tour ? "tour pelos biomas" : "lugar atual")}). Resultados em {folder}");
        Plugin.Message(tour ? "Benchmark: tour pelos biomas (Ctrl+F10 cancela)" : "Benchmark: lugar atual (Ctrl+F9 cancela)");

        // God and ghost mode stay on for the whole run; time is pinned at 0.5 and weather forced
        // so every place is measured in the same conditions.
        try
        {
        player.SetGodMode(true);
        player.SetGhostMode(true);
        if (env != null) { env.m_debugTimeOfDay = true; env.m_debugTime = 0.5f; env.SetForceEnvironment(s.BenchWeather.Value); }

        var places = new List<KeyValuePair<string, Vector3?>>();
        // A biome with no suitable spot still gets an entry, with a null position, and is later
        // skipped with a log line.
        if (tour)
            for (int i = 0; i < Tour.Length; i++) places.Add(new(BiomeNames[i], FindBiome(Tour[i], startPos)));
        else
            places.Add(new("Lugar atual", null));

        foreach (var place in places)
        {
            if (_cancel || player == null) break;

            if (tour)
            {
                if (place.Value == null) { Plugin.Log($"Benchmark: nenhum ponto de {place.Key} encontrado no mapa; pulando."); continue; }
                Plugin.Message($"Benchmark: indo para {place.Key}...");
                player.TeleportTo(place.Value.Value, startRot, distantTeleport: true);
                // Waits one second, then polls every frame until teleporting ends, a cancel
                // arrives or 90 seconds pass.
                float t0 = Time.realtimeSinceStartup;
                yield return new WaitForSecondsRealtime(1f);
                while (player != null && player.IsTeleporting() && Time.realtimeSinceStartup - t0 < 90f && !_cancel)
                    yield return null;
                yield return new WaitForSecondsRealtime(12f); // let the destination load and stream in
            }

            if (hud != null) hud.m_userHidden = true; // no HUD in the shots

            foreach (Mode mode in Enum.GetValues(typeof(Mode)))
            {
                if (_cancel || player == null) break;

                ApplyMode(mode);
                // Auto gets at least 20 seconds of warm-up so the controller can move Level before
                // any frames count.
                yield return new WaitForSecondsRealtime(mode == Mode.Auto ? Mathf.Max(warmup, 20f) : warmup);

                var frames = new List<float>(1024);
                // Profiler counters are cleared here so their average and peak cover only this
                // measurement window.
                ModProfiler.Reset();
                float t0 = Time.realtimeSinceStartup;
                while (Time.realtimeSinceStartup - t0 < measure && !_cancel)
                {
                    yield return null;
                    float d = Time.unscaledDeltaTime;
                    // Zero-length frames and frames of one second or more are discarded as pauses
                    // or stalls.
                    if (d > 0f && d < 1f) frames.Add(d);
                }

                // With fewer than 10 frames the mode is skipped entirely: no screenshot, no
                // result, and a dash in its report cell.
                if (frames.Count < 10) continue;

                ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(folder, $"{Safe(place.Key)}_{mode}.png"));
                // The two extra frames let the capture queued above finish before the next mode
                // changes the scene.
                yield return null;
                yield return null;

                frames.Sort();
                // Example: 1000 frames give a worst count of 10; after the ascending sort these
                // are the 10 longest frame times, which are averaged and then inverted into the 1%
                // low FPS. At least one frame is always used.
                int worst = Mathf.Max(1, frames.Count / 100);
                float worstAvg = frames.Skip(frames.Count - worst).Average();
                var r = new Result
                {
                    Place = place.Key, Mode = mode,
                    Avg = frames.Count / frames.Sum(),   // harmonic mean of frame times
                    Low1 = 1f / worstAvg,
                    ModMs = ModProfiler.AverageMs, ModPeakMs = ModProfiler.PeakMs,
                };
                results.Add(r);
                string extra = mode == Mode.Auto ? $" (nivel {AutoController.Level:P0})" : "";
                Plugin.Log($"Benchmark {r.Place} / {r.Mode}: media {r.Avg:0.0} FPS, 1% low {r.Low1:0.0} FPS, custo do mod {r.ModMs:0.00} ms (pico {r.ModPeakMs:0.0} ms){extra}");
            }

            // HUD visibility is put back after each place, so it is shown again while travelling.
            if (hud != null) hud.m_userHidden = origHudHidden;
        }
        }
        finally
        {
        // Restore settings and player, also when the player left or the run threw
        s.Perf.Value = origPerf;
        // Preset values are written back only for Custom, from the snapshot taken before any mode
        // ran.
        if (origPerf == PerfPreset.Custom) origPerfValues.ToConfig(s);
        s.Enabled.Value = origEnabled;
        if (player != null)
        {
            player.SetGodMode(origGod);
            player.SetGhostMode(origGhost);
            // Only a tour moved the player, so only a tour teleports it back to where it started.
            if (tour) player.TeleportTo(startPos, startRot, distantTeleport: true);
        }
        if (env != null) { env.m_debugTimeOfDay = origDebugTod; env.m_debugTime = origDebugTime; env.SetForceEnvironment(origForceEnv ?? ""); }
        if (hud != null) hud.m_userHidden = origHudHidden;
        Running = false;
        }

        // The report is written even after a cancel, with whatever results were collected.
        WriteReport(folder, results, tour, _cancel);
        Plugin.Message(_cancel ? "Benchmark cancelado (resultados parciais salvos)." : "Benchmark concluido!");
        Plugin.Log($"Benchmark {(_cancel ? "cancelado" : "concluido")}: {results.Count} medicoes. Relatorio: {System.IO.Path.Combine(folder, "resultados.md")}");
    }

    /// <summary>
    /// Vanilla only switches the mod off and leaves the preset as it was; the other modes turn the
    /// mod on and select the matching preset.
    /// </summary>
    private static void ApplyMode(Mode mode)
    {
        var s = Plugin.Settings;
        if (mode == Mode.Vanilla) { s.Enabled.Value = false; return; }
        s.Enabled.Value = true;
        s.Perf.Value = mode == Mode.Ultra ? PerfPreset.Ultra : mode == Mode.MaxFPS ? PerfPreset.MaxFPS : PerfPreset.Auto;
    }

    // 250m grid scan with the world generator (height + biome): the same world/seed always yields
    // the same points.
    private static Vector3? FindBiome(Heightmap.Biome biome, Vector3 from)
    {
        var wg = WorldGenerator.instance;
        if (wg == null) return null;
        Vector3? best = null;
        float bestDist = float.MaxValue;

        // The grid spans -10500 to 10500 in steps of 250, giving 85 positions per axis, and points
        // outside a circle of radius 10500 are dropped.
        for (float x = -10500f; x <= 10500f; x += 250f)
        {
            for (float z = -10500f; z <= 10500f; z += 250f)
            {
                // skip candidates already worse than the best found
                float d2 = (x - from.x) * (x - from.x) + (z - from.z) * (z - from.z);
                // Squared distances are compared, so no square root is needed; a point at equal
                // distance keeps the one found earlier.
                if (d2 >= bestDist || x * x + z * z > 10500f * 10500f) continue;
                if (!IsGood(wg, biome, x, z)) continue;
                bestDist = d2;
                // The returned point sits one unit above the generator's ground height.
                best = new Vector3(x, wg.GetHeight(x, z) + 1f, z);
            }
        }
        return best;
    }

    /// <summary>
    /// A spot counts only if its centre and the four points 60 units away along each axis are all
    /// in the biome and high enough; the first failure rejects it.
    /// </summary>
    private static bool IsGood(WorldGenerator wg, Heightmap.Biome biome, float x, float z)
    {
        var offsets = new[] { (0f, 0f), (60f, 0f), (-60f, 0f), (0f, 60f), (0f, -60f) };
        for (int i = 0; i < offsets.Length; i++)
        {
            float px = x + offsets[i].Item1, pz = z + offsets[i].Item2;
            if (wg.GetBiome(new Vector3(px, 0f, pz)) != biome) return false;
            // Swamp uses lower minimum heights, with the centre held slightly higher than its four
            // neighbours.
            float minHeight = biome == Heightmap.Biome.Swamp
                ? (i == 0 ? 30.3f : 28.5f)
                : 31.5f;
            if (wg.GetHeight(px, pz) < minHeight) return false;
        }
        return true;
    }

    /// <summary>
    /// Only spaces are replaced; every other character of the name goes into the screenshot file
    /// name unchanged.
    /// </summary>
    private static string Safe(string name) => name.Replace(' ', '-');

    /// <summary>
    /// Both tables group results by place in first-seen order and fill one column per mode, writing
    /// a dash where a mode has no result.
    /// </summary>
    private static void WriteReport(string folder, List<Result> results, bool tour, bool cancelled)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("# Benchmark Valheim Cel Shading 1.3.0");
        sb.AppendLine();
        sb.AppendLine($"- Data: {DateTime.Now:dd/MM/yyyy HH:mm}");
        sb.AppendLine("- Tipo: " + (tour ? "tour pelos biomas" : "lugar atual") + (cancelled ? " (cancelado, parcial)" : ""));
        sb.AppendLine($"- Placa: {SystemInfo.graphicsDeviceName} ({SystemInfo.graphicsDeviceType}), CPU: {SystemInfo.processorType} ({SystemInfo.processorCount} threads)");
        sb.AppendLine($"- Resolucao: {Screen.width}x{Screen.height}, meio-dia, clima: {Plugin.Settings.BenchWeather.Value}, meta do Auto: {Plugin.Settings.AutoTargetFps.Value} FPS");
        sb.AppendLine();
        sb.AppendLine("| Lugar | Vanilla | MaxFPS | Ultra | Auto |");
        sb.AppendLine("|---|---|---|---|---|");
        foreach (var group in results.GroupBy(r => r.Place))
        {
            var van = group.FirstOrDefault(r => r.Mode == Mode.Vanilla);
            var cols = new List<string>();
            foreach (Mode m in Enum.GetValues(typeof(Mode)))
            {
                var r = group.FirstOrDefault(x => x.Mode == m);
                if (r == null) { cols.Add("-"); continue; }
                // Example: Vanilla 50 and MaxFPS 65 gives +30%; the delta is left out for Vanilla
                // itself and whenever Vanilla has no result or a zero average.
                string delta = m != Mode.Vanilla && van != null && van.Avg > 0
                    ? $" ({(r.Avg / van.Avg - 1f) * 100f:+0;-0}%)" : "";
                cols.Add($"{r.Avg:0.0}{delta} / {r.Low1:0.0}");
            }
            sb.AppendLine("| " + group.Key + " | " + string.Join(" | ", cols) + " |");
        }
        sb.AppendLine();
        sb.AppendLine("Formato: FPS medio (ganho sobre o vanilla) / 1% low (media dos piores 1% frames).");
        sb.AppendLine();
        sb.AppendLine("## Custo do proprio mod no processador (ms por frame: media / pico)");
        sb.AppendLine();
        sb.AppendLine("| Lugar | Vanilla | MaxFPS | Ultra | Auto |");
        sb.AppendLine("|---|---|---|---|---|");
        foreach (var group in results.GroupBy(r => r.Place))
        {
            var cols = new List<string>();
            foreach (Mode m in Enum.GetValues(typeof(Mode)))
            {
                var r = group.FirstOrDefault(x => x.Mode == m);
                cols.Add(r == null ? "-" : $"{r.ModMs:0.00} / {r.ModPeakMs:0.0}");
            }
            sb.AppendLine("| " + group.Key + " | " + string.Join(" | ", cols) + " |");
        }
        // Written as UTF-8 into the run's folder, replacing any file with the same name.
        System.IO.File.WriteAllText(System.IO.Path.Combine(folder, "resultados.md"), sb.ToString(), System.Text.Encoding.UTF8);
    }
}
