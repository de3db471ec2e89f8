/*
 * Finds small world objects and, a capped number per ProcessQueue call, turns off their renderers'
 * shadows and/or wraps them in a new LODGroup that culls them below a screen size. Configure sets
 * the options and queues every existing ZNetView once, and the Harmony postfix queues each newly
 * awakened one. Original shadow modes and added LODGroups are recorded, so Restore can undo them
 * and clear the queue. Configure calls Restore whenever the options change.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimCelShading;

/// <summary>
/// Object-level cost reductions for the performance mode, applied a few objects per frame:
///  - small objects (stones, branches, flint, bushes and the like) stop casting shadows;
///  - when enabled, they get a LODGroup so they are only drawn above a small screen size;
///  - every change is restored if the mode goes off or the options change.
/// </summary>
internal static class SmallObjects
{
    /// <summary>
    /// Caps the work per ProcessQueue call, so the initial world scan is spread over many frames.
    /// </summary>
    private const int PerFrame = 150;

    /// <summary>Items whose Pickable counts as a small object.</summary>
    private static readonly HashSet<string> PickItems = new()
    {
        "Stone", "Wood", "Flint"
    };

    /// <summary>
    /// Original cast mode per renderer, written back by Restore.
    /// </summary>
    private static readonly Dictionary<Renderer, ShadowCastingMode> Shadowed = new();
    private static readonly List<LODGroup> AddedLods = new();
    /// <summary>
    /// Instance IDs already examined, so an object queued twice is handled once; Restore clears
    /// this set so everything is redone.
    /// </summary>
    private static readonly HashSet<int> Done = new();
    private static readonly Queue<GameObject> Pending = new();
    private static readonly Dictionary<string, int> Stats = new();
    private static readonly List<Renderer> Tmp = new();

    private static bool _noShadows;
    private static float _cull;
    private static bool _wanted;
    private static bool _initialQueued;
    private static bool _statsLogged;

    /// <summary>Applies the options; redoes everything if they changed.</summary>
    public static void Configure(bool noShadows, float cullScreenSize)
    {
        // Any option change undoes everything first. Restore also clears _initialQueued, so the
        // world is queued again below.
        if (noShadows != _noShadows || Mathf.Abs(cullScreenSize - _cull) > 0.0001f)
            Restore();
        _noShadows = noShadows;
        _cull = cullScreenSize;

        // With both options off, nothing is queued and ProcessQueue returns at once.
        _wanted = noShadows || cullScreenSize > 0f;

        // Objects already in the world are queued once
        if (_wanted && !_initialQueued)
        {
            _initialQueued = true;
            foreach (var view in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
                Pending.Enqueue(view.gameObject);
        }
    }

    /// <summary>Called for each new object (harmony below).</summary>
    public static void OnSpawn(GameObject go)
    {
        if (_wanted)
            Pending.Enqueue(go);
    }

    public static void ProcessQueue()
    {
        if (!_wanted || Pending.Count == 0) return;

        for (int i = 0; i < PerFrame && Pending.Count > 0; i++)
        {
            var go = Pending.Dequeue();
            if (go != null) Process(go);
        }

        // Logged once only, the first time the queue empties after something was changed.
        if (!_statsLogged && Pending.Count == 0 && Stats.Count > 0)
        {
            _statsLogged = true;
            var list = new List<string>();
            foreach (var kv in Stats)
                list.Add($"{kv.Key} x{kv.Value}");
            Plugin.Log($"Objetos pequenos: {Shadowed.Count} partes sem sombra, " +
                       $"{AddedLods.Count} com corte por distancia. " +
                       "Tipos: " + string.Join(", ", list));
        }
    }

    private static bool IsLogOrStump(string n) =>
        n.Contains("log") || n.Contains("stub") || n.Contains("stump");

    private static bool IsBushName(string n) =>
        n.Contains("bush") || n.Contains("shrub");

    /// <summary>Small enough to hold in the hand: a Pickable that gives one of PickItems,
    /// a tree-type Destructible that needs no tool tier and is neither a TreeBase nor a
    /// log or stump, or anything named as a bush.</summary>
    private static bool IsSmall(GameObject go)
    {
        // Only the object name is lower-cased for the bush and log checks; item names are matched
        // against PickItems exactly.
        var name = go.name.ToLowerInvariant();
        var p = go.GetComponent<Pickable>();
        // A Pickable decides alone: a Destructible on the same object is then not checked.
        if (p != null)
        {
            var item = p.m_itemPrefab;
            return (item != null && PickItems.Contains(item.name)) || IsBushName(name);
        }
        var d = go.GetComponent<Destructible>();
        // A tree-type object counts only when any tool can break it and it has no TreeBase, which
        // leaves out full trees, logs and stumps.
        if (d != null)
            return (d.m_destructibleType == DestructibleType.Tree
                   && d.m_minToolTier <= 0
                   && go.GetComponent<TreeBase>() == null
                   && !IsLogOrStump(name))
                || IsBushName(name);
        return false;
    }

    private static void Process(GameObject go)
    {
        // The ID is recorded before the size check, so large objects are not examined again
        // either.
        if (!Done.Add(go.GetInstanceID()) || !IsSmall(go)) return;

        Tmp.Clear();
        // Includes inactive children, so hidden parts are changed too.
        go.GetComponentsInChildren(true, Tmp);
        bool changed = false;

        if (_noShadows)
        {
            foreach (var r in Tmp)
            {
                // Renderers already off or already recorded are skipped, so Restore never writes
                // back a mode that this code set.
                if (r == null || r.shadowCastingMode == ShadowCastingMode.Off || Shadowed.ContainsKey(r)) continue;
                Shadowed[r] = r.shadowCastingMode;
                r.shadowCastingMode = ShadowCastingMode.Off;
                changed = true;
            }
        }

        // Skipped when the object already has a LODGroup anywhere below it, so groups are not
        // nested.
        if (_cull > 0f && Tmp.Count > 0 && go.GetComponentInChildren<LODGroup>(true) == null)
        {
            var lod = go.AddComponent<LODGroup>();
            // Uses a single LOD level: the renderers are drawn while the object fills more than
            // _cull of the screen height; for example, 0.02 hides the object below 2%.
            lod.SetLODs(new[] { new LOD(_cull, Tmp.ToArray()) });
            lod.RecalculateBounds();
            AddedLods.Add(lod);
            changed = true;
        }

        if (changed)
        {
            // The Clone suffix is removed so instances group under one prefab name in the log.
            var key = go.name.Replace("(Clone)", "").Trim();
            Stats.TryGetValue(key, out var n);
            Stats[key] = n + 1;
        }
    }

    public static void Restore()
    {
        // Destroyed renderers are skipped; live ones get their recorded mode back.
        foreach (var kv in Shadowed)
            if (kv.Key != null) kv.Key.shadowCastingMode = kv.Value;
        Shadowed.Clear();
        foreach (var lod in AddedLods)
            if (lod != null) Object.Destroy(lod);
        AddedLods.Clear();
        Done.Clear();
        Pending.Clear();
        _initialQueued = false;
        // Configure recomputes _wanted right after calling Restore, so this only lasts when
        // Restore comes from RestoreAll.
        _wanted = false;
    }
}

/// <summary>
/// Runs whenever a networked object is created: only queues it, the work is done
/// a few objects per frame.
/// </summary>
[HarmonyPatch(typeof(ZNetView), "Awake")]
internal static class ZNetViewAwakePatch
{
    /// <summary>
    /// Runs for every networked object; OnSpawn drops it when neither option is wanted.
    /// </summary>
    private static void Postfix(ZNetView __instance)
    {
        if (__instance != null)
            SmallObjects.OnSpawn(__instance.gameObject);
    }
}
