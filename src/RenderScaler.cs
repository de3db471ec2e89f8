/*
 * On each LateUpdate with a render scale below 0.99, sends the game camera's output into a smaller
 * RenderTexture. A hidden second camera then draws that texture to the screen through UpscaleBlit
 * and pass 3 of the post material. When the scale returns to full, the material is missing or
 * another target texture is set, Release restores direct output and destroys the texture and the
 * second camera.
 */
using UnityEngine;

namespace ValheimCelShading;

/// <summary>
/// Attached to the game camera (does nothing while the resolution factor is 1, so it
/// costs nothing in the default setting). Render scale (dynamic resolution): the 3D
/// work goes into a texture a factor smaller, which a second camera upscales to the
/// screen with bilinear filtering.
/// </summary>
[DisallowMultipleComponent]
internal sealed class RenderScaler : MonoBehaviour
{
    private Camera _cam;
    private RenderTexture _rt;
    private Camera _blitCam;
    private UpscaleBlit _blit;

    private void Awake()
    {
        _cam = GetComponent<Camera>();
    }

    private void LateUpdate()
    {
        if (_cam == null) return;

        float scale = PerformanceMode.RenderScale;
        // The upscale needs the post material, so without it rendering stays at full resolution.
        if (scale >= 0.99f || Plugin.PostMaterial == null)
        {
            Release();
            return;
        }

        // Something else (a mirror or a render texture) already uses the target: leaves it alone
        if (_cam.targetTexture != null && _cam.targetTexture != _rt)
        {
            Release();
            return;
        }

        // For example, 1920x1080 at 0.75 gives 1440x810; each side is at least 64 pixels.
        int w = Mathf.Max(64, Mathf.RoundToInt(Screen.width * scale));
        int h = Mathf.Max(64, Mathf.RoundToInt(Screen.height * scale));

        var fmt = _cam.allowHDR ? RenderTextureFormat.DefaultHDR : RenderTextureFormat.Default;
        // The texture is recreated only when its size or HDR format changes; the 24-bit depth
        // buffer is kept for the 3D pass.
        if (_rt == null || _rt.width != w || _rt.height != h || _rt.format != fmt)
        {
            Release();
            _rt = new RenderTexture(w, h, 24, fmt)
            {
                name = "ValCel LowRes",
                filterMode = FilterMode.Bilinear,
                antiAliasing = 1,
                hideFlags = HideFlags.HideAndDontSave,
            };
            _rt.Create();
        }
        _cam.targetTexture = _rt;

        EnsureBlitCamera();
        _blit.Source = _rt;
        // Draws the low-res image right after the game camera
        _blitCam.depth = _cam.depth + 0.5f;
    }

    private void EnsureBlitCamera()
    {
        if (_blitCam != null) return;
        var go = new GameObject("ValCel Upscale Camera")
        {
            hideFlags = HideFlags.HideAndDontSave,
        };
        _blitCam = go.AddComponent<Camera>();
        // This camera culls nothing and does not clear; it only serves to run OnRenderImage on its
        // output.
        _blitCam.cullingMask = 0;
        _blitCam.clearFlags = CameraClearFlags.Nothing;
        _blitCam.renderingPath = RenderingPath.Forward;
        _blitCam.useOcclusionCulling = false;
        _blitCam.allowHDR = false;
        _blitCam.allowMSAA = false;
        _blit = go.AddComponent<UpscaleBlit>();
    }

    // Returns to full-resolution rendering: the game's camera renders straight on the screen again
    private void Release()
    {
        // The target is unset only if it is still this texture, so another owner's texture stays
        // in place.
        if (_cam != null && _rt != null && _cam.targetTexture == _rt)
            _cam.targetTexture = null;
        if (_rt != null)
        {
            _rt.Release();
            Destroy(_rt);
            _rt = null;
        }
        if (_blitCam != null)
        {
            Destroy(_blitCam.gameObject);
            _blitCam = null;
            _blit = null;
        }
    }

    private void OnDisable() => Release();
    private void OnDestroy() => Release();
}

/// <summary>
/// In the second camera: enlarges the low-res image to the full screen through the
/// post-processing material's composite pass.
/// </summary>
internal sealed class UpscaleBlit : MonoBehaviour
{
    public RenderTexture Source;

    private void OnRenderImage(RenderTexture src, RenderTexture dst)
    {
        var mat = Plugin.PostMaterial;
        if (Source != null && mat != null)
        {
            Shader.SetGlobalFloat("_ValCel_Sharpen", PerformanceMode.Sharpen);
            // Source is the low-res texture; src is this camera's own empty output.
            Graphics.Blit(Source, dst, mat, 3);     // pass 3 = composite + sharpen
        }
        else
            Graphics.Blit(src, dst);                // fallback
    }
}
