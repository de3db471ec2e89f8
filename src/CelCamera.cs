/*
 * Applies cel shading to one camera. LateUpdate rescans the active water surfaces every five
 * seconds of unscaled time while colour grading is wanted. It rebuilds the command buffers
 * whenever Plugin.SettingsVersion, the camera HDR flag or the water set changes. The outline
 * buffer runs post material pass 0 before the opaque image effects. The mask buffer draws the
 * water renderers into a half-resolution float texture. OnRenderImage then chains the paint and
 * grade passes, and both methods add their elapsed ticks to ModProfiler.
 */
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimCelShading;

/// <summary>
/// Per-camera cel shading. Adds the outline and water mask command buffers to the camera
/// and runs the paint and colour grade passes in OnRenderImage.
/// </summary>
[DisallowMultipleComponent]
internal sealed class CelCamera : MonoBehaviour
{
    private static readonly int TmpA = Shader.PropertyToID("_ValCelTmpA");

    private Camera _cam;
    private CommandBuffer _opaqueCb;
    private CommandBuffer _maskCb;
    /// <summary>
    /// -1 matches no settings version, so the first LateUpdate always rebuilds; OnEnable resets it
    /// for the same reason.
    /// </summary>
    private int _builtVersion = -1;
    private bool _builtHdr;
    private float _nextWaterScan;
    /// <summary>
    /// The renderers baked into the mask buffer; _scan is scratch space compared in order against
    /// this list, so an unchanged scan costs no rebuild.
    /// </summary>
    private readonly List<Renderer> _water = new();
    private readonly List<Renderer> _scan = new();
    /// <summary>
    /// Holds at most two material pass indices, paint before grade, refilled on every
    /// OnRenderImage.
    /// </summary>
    private readonly int[] _passes = new int[2];
    /// <summary>
    /// Set whenever _water changes, so the next LateUpdate rebuilds the mask buffer.
    /// </summary>
    private bool _maskDirty;

    private static readonly int MaskId = Shader.PropertyToID("_ValCel_EnvMask");
    private static readonly int ProtectWaterId = Shader.PropertyToID("_ValCel_ProtectWater");
    private static readonly int ProtectSkyId = Shader.PropertyToID("_ValCel_ProtectSky");

    private void Awake()
    {
        _cam = GetComponent<Camera>();
    }

    private void OnEnable()
    {
        // OnDisable removed and released both buffers, so re-enabling must rebuild them.
        _builtVersion = -1;
    }

    /// <summary>
    /// True only when grading is on and both materials are loaded; water is scanned and the mask
    /// buffer built only then.
    /// </summary>
    private static bool MaskWanted
    {
        get
        {
            CelSettings s = Plugin.Settings;
            return s != null && s.Enabled.Value && s.ColorGrade.Value
                && Plugin.WaterMaskMaterial != null && Plugin.PostMaterial != null;
        }
    }

    private void LateUpdate()
    {
        if (_cam == null)
        {
            return;
        }

        long timer = Stopwatch.GetTimestamp();
        if (MaskWanted)
        {
            if (Time.unscaledTime >= _nextWaterScan)
            {
                // Unscaled time keeps the five-second rescan going even when the game's time scale
                // is zero.
                _nextWaterScan = Time.unscaledTime + 5f;
                ScanWater();
            }
        }
        else if (_water.Count > 0)
        {
            // Dropping the list marks the mask dirty, so Rebuild removes the mask buffer that is
            // no longer wanted.
            _water.Clear();
            _maskDirty = true;
        }

        if (_builtVersion != Plugin.SettingsVersion || _builtHdr != _cam.allowHDR || _maskDirty)
        {
            Rebuild();
        }

        // 1 only when a mask buffer exists and water was found, otherwise 0; the sky flag is
        // always 1.
        Shader.SetGlobalFloat(ProtectWaterId, _maskCb != null && _water.Count > 0 ? 1f : 0f);
        Shader.SetGlobalFloat(ProtectSkyId, 1f);
        ModProfiler.Add(Stopwatch.GetTimestamp() - timer);
    }

    private void ScanWater()
    {
        _scan.Clear();
        List<WaterVolume> all = WaterVolume.Instances;
        if (all == null)
        {
            return;
        }
        foreach (WaterVolume wv in all)
        {
            if (wv == null)
            {
                continue;
            }
            MeshRenderer m = wv.m_waterSurface;
            // Disabled or inactive surfaces are skipped, so hidden water never enters the mask.
            if (m != null && m.enabled && m.gameObject.activeInHierarchy)
            {
                _scan.Add(m);
            }
        }

        // Only mark the mask dirty when the set of water surfaces changed.
        bool same = _scan.Count == _water.Count;
        // The comparison depends on order: the same renderers in a new order count as a change and
        // cause a rebuild.
        for (int i = 0; same && i < _scan.Count; i++)
        {
            same = _scan[i] == _water[i];
        }
        if (same)
        {
            return;
        }

        _water.Clear();
        _water.AddRange(_scan);
        _maskDirty = true;
    }

    private void Rebuild()
    {
        // The buffers are removed and the state recorded before the early return, so disabling the
        // effect leaves no buffers and does not rebuild every frame.
        RemoveBuffers();
        _builtVersion = Plugin.SettingsVersion;
        _builtHdr = _cam.allowHDR;
        _maskDirty = false;

        CelSettings s = Plugin.Settings;
        Material mat = Plugin.PostMaterial;
        if (s == null || mat == null || !s.Enabled.Value)
        {
            return;
        }

        // Request the camera depth texture.
        _cam.depthTextureMode |= DepthTextureMode.Depth;
        var target = new RenderTargetIdentifier(BuiltinRenderTextureType.CameraTarget);

        if (s.Outline.Value)
        {
            RenderTextureFormat fmt = _cam.allowHDR ? RenderTextureFormat.DefaultHDR : RenderTextureFormat.Default;
            _opaqueCb = new CommandBuffer { name = "ValCel Outline" };
            // A size of -1 takes the camera's pixel size, and the format follows the HDR flag so
            // the copy keeps the camera's range.
            _opaqueCb.GetTemporaryRT(TmpA, -1, -1, 0, FilterMode.Bilinear, fmt);
            // The frame is copied to TmpA so pass 0 can read it while drawing back into the camera
            // target.
            _opaqueCb.Blit(target, TmpA);
            _opaqueCb.Blit(TmpA, target, mat, 0);
            _opaqueCb.ReleaseTemporaryRT(TmpA);
            _cam.AddCommandBuffer(CameraEvent.BeforeImageEffectsOpaque, _opaqueCb);
        }

        if (MaskWanted && _water.Count > 0)
        {
            Material maskMat = Plugin.WaterMaskMaterial;
            _maskCb = new CommandBuffer { name = "ValCel WaterMask" };
            // A size of -2 gives half the camera resolution; a 24-bit depth buffer is cleared each
            // frame along with the colour.
            _maskCb.GetTemporaryRT(MaskId, -2, -2, 24, FilterMode.Point, RenderTextureFormat.RFloat);
            _maskCb.SetRenderTarget(MaskId);
            _maskCb.ClearRenderTarget(clearDepth: true, clearColor: true, Color.clear);
            foreach (Renderer r in _water)
            {
                if (r == null)
                {
                    continue;
                }
                // One draw per sub-mesh with the mask material.
                int subMeshes = Mathf.Max(1, r.sharedMaterials.Length);
                // Max with 1 gives a renderer with no materials one draw of sub-mesh 0, always
                // using pass 0 of the mask material.
                for (int i = 0; i < subMeshes; i++)
                {
                    _maskCb.DrawRenderer(r, maskMat, i, 0);
                }
            }
            // Points the buffer back at the camera target so that later image effects render
            // there.
            _maskCb.SetRenderTarget(target);
            _cam.AddCommandBuffer(CameraEvent.BeforeImageEffects, _maskCb);
        }
    }

    private void OnRenderImage(RenderTexture src, RenderTexture dst)
    {
        long timer = Stopwatch.GetTimestamp();
        CelSettings s = Plugin.Settings;
        Material mat = Plugin.PostMaterial;

        int count = 0;
        if (s != null && mat != null && s.Enabled.Value)
        {
            // Paint pass first, then the colour grade.
            if (s.Paint.Value)
            {
                // Example: with paint and grade both on, _passes holds 1 and then 2, and count is
                // 2.
                _passes[count++] = 1;
            }
            if (s.ColorGrade.Value)
            {
                _passes[count++] = 2;
            }
        }

        if (count == 0)
        {
            // With no passes the frame is still copied, otherwise dst would receive nothing.
            Graphics.Blit(src, dst);
        }
        else
        {
            RenderTexture input = src;
            for (int i = 0; i < count; i++)
            {
                // Only the last pass writes dst. With two passes, src goes through pass 1 into a
                // temporary, then the temporary goes through pass 2 into dst and is released.
                RenderTexture output = i == count - 1 ? dst : RenderTexture.GetTemporary(src.descriptor);
                Graphics.Blit(input, output, mat, _passes[i]);
                // src belongs to the camera, so only temporaries made here are released.
                if (input != src)
                {
                    RenderTexture.ReleaseTemporary(input);
                }

                input = output;
            }
        }
        ModProfiler.Add(Stopwatch.GetTimestamp() - timer);
    }

    private void RemoveBuffers()
    {
        if (_cam != null)
        {
            if (_opaqueCb != null)
            {
                _cam.RemoveCommandBuffer(CameraEvent.BeforeImageEffectsOpaque, _opaqueCb);
            }

            if (_maskCb != null)
            {
                _cam.RemoveCommandBuffer(CameraEvent.BeforeImageEffects, _maskCb);
            }
        }

        // Fields are nulled after release, so the repeated calls from OnDisable and OnDestroy do
        // nothing.
        _opaqueCb?.Release();
        _maskCb?.Release();
        _opaqueCb = null;
        _maskCb = null;
    }

    private void OnDisable()
    {
        RemoveBuffers();
    }

    private void OnDestroy()
    {
        RemoveBuffers();
    }
}
