/*
 * Stand-in for the Unity engine (UnityEngine and UnityEngine.Rendering): only the objects,
 * components, settings and statics that the plug-in calls, plus Engine, the host's side, which runs
 * frames, holds keys and clears the world. It is not a renderer: a camera's own render writes the
 * camera's name into its image, and a Blit writes a line that names the material, the pass and the
 * source's text, so what a frame drew can be read back as text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// The host's side of the engine: one call runs a frame, others hold and release keys, and
    /// Reset destroys everything in the world between runs.
    /// </summary>
    public static class Engine
    {
        private static readonly List<Coroutine> Coroutines = new();

        /// <summary>What the screen showed at the end of the last frame.</summary>
        public static string ScreenText { get; private set; } = "";

        public static void Hold(params KeyCode[] keys) => Array.ForEach(keys, Input.Press);
        public static void Release(params KeyCode[] keys) => Array.ForEach(keys, Input.Release);

        /// <summary>
        /// Advances time by the given seconds, calls Update on enabled behaviours, steps the
        /// coroutines, calls LateUpdate, then renders each enabled camera in depth order.
        /// </summary>
        public static void RunFrame(float seconds)
        {
            Time.Advance(seconds);
            foreach (var b in Behaviours()) Send(b, "Update");
            // A routine started during this frame's Update is already in this list, so one that
            // yielded null advances a second time in the same frame; Unity resumes it only on the
            // next frame.
            foreach (var c in Coroutines.ToArray()) Step(c);
            foreach (var b in Behaviours()) Send(b, "LateUpdate");
            ScreenText = "";
            foreach (var cam in Object.Live.OfType<Camera>().Where(c => c.enabled).OrderBy(c => c.depth).ToArray())
                Render(cam);
            Input.EndFrame();
        }

        public static void Reset()
        {
            foreach (var o in Object.Live.OfType<GameObject>().ToArray()) Object.Destroy(o);
            foreach (var o in Object.Live.ToArray()) Object.Destroy(o);
            Coroutines.Clear();
            Input.EndFrame();
            Input.ReleaseAll();
            GraphicsSettings.Reset();
            ScreenText = "";
        }

        private static MonoBehaviour[] Behaviours() => Object.Live.OfType<MonoBehaviour>().Where(b => b.enabled).ToArray();

        /// <summary>Calls the named message method of a component, public or private, if it has one.</summary>
        internal static void Send(Object target, string message, params object[] args)
        {
            if (target == null) return;
            var method = target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            method?.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null);
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { Owner = owner, Routine = routine };
            Coroutines.Add(c);
            Step(c);
            return c;
        }

        private static void Step(Coroutine c)
        {
            if (Time.realtimeSinceStartup < c.Until) return;
            bool more;
            // As in the engine, a routine that throws is logged and stopped; the frame goes on.
            try { more = c.Owner != null && c.Routine.MoveNext(); }
            catch (Exception e) { Console.Error.WriteLine(e); more = false; }
            if (!more)
            {
                Coroutines.Remove(c);
                return;
            }
            // Any other yielded value, a nested routine included, waits just one frame here,
            // whereas Unity waits for a nested routine to finish.
            c.Until = c.Routine.Current is WaitForSecondsRealtime w ? Time.realtimeSinceStartup + w.waitTime : 0f;
        }

        /// <summary>
        /// The camera's own image is its name; each component with OnRenderImage then passes it on,
        /// and the result lands in the target texture or on the screen.
        /// </summary>
        private static void Render(Camera cam)
        {
            var temps = new List<RenderTexture>();
            RenderTexture image = new(Screen.width, Screen.height, 24) { Text = cam.name };
            temps.Add(image);
            foreach (var b in cam.gameObject.Components.OfType<MonoBehaviour>().Where(b => b.enabled).ToArray())
            {
                if (b.GetType().GetMethod("OnRenderImage", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public) == null) continue;
                RenderTexture output = new(Screen.width, Screen.height, 24);
                temps.Add(output);
                Send(b, "OnRenderImage", image, output);
                image = output;
            }
            if (cam.targetTexture != null) cam.targetTexture.Text = image.Text;
            else ScreenText = image.Text;
            temps.ForEach(Object.Destroy);
        }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour Owner;
        internal IEnumerator Routine;
        internal float Until;
    }

    public sealed class WaitForSecondsRealtime
    {
        public WaitForSecondsRealtime(float time) => waitTime = time;
        public float waitTime { get; }
    }

    /// <summary>
    /// Base of everything in the world. A destroyed object compares equal to null, as in the engine.
    /// </summary>
    public class Object
    {
        internal static readonly List<Object> Live = new();
        private static int _nextId;
        private readonly int _id = ++_nextId;
        private bool _destroyed;

        public Object() => Live.Add(this);

        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;

        private static bool Dead(Object o) => ReferenceEquals(o, null) || o._destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && Dead(this);
        public override int GetHashCode() => _id;
        public override string ToString() => name;

        public static void Destroy(Object obj)
        {
            // Destruction happens at once here, with OnDisable and OnDestroy sent during the call;
            // Unity's Destroy waits until after the current frame's update loop.
            if (Dead(obj)) return;
            obj.OnDestroyed();
            obj._destroyed = true;
            Live.Remove(obj);
        }

        internal virtual void OnDestroyed() { }

        /// <summary>Components of the given type on active objects.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Component =>
            Live.OfType<T>().Where(c => c.gameObject.activeInHierarchy).ToArray();
    }

    public static class Resources
    {
        /// <summary>Every live object of the given type, loaded assets included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();

        public GameObject(string name = "")
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Fixed at true: objects here can't be deactivated.
        /// </summary>
        public bool activeInHierarchy => true;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Awake and OnEnable run at once, as in the engine.</summary>
        public Component AddComponent(Type componentType)
        {
            // Start is never sent here, though Unity calls it before a component's first Update;
            // DisallowMultipleComponent is not checked either, while Unity refuses a second
            // component of such a type.
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.gameObject = this;
            Components.Add(c);
            Engine.Send(c, "Awake");
            Engine.Send(c, "OnEnable");
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        /// <summary>
        /// With no hierarchy here, only the object's own components are searched and
        /// includeInactive is ignored; Unity also searches the children.
        /// </summary>
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponent<T>();

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            result.AddRange(Components.OfType<T>());
        }

        internal override void OnDestroyed()
        {
            foreach (var c in Components.ToArray()) Destroy(c);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        /// <summary>Throws once the component is destroyed, as the engine does.</summary>
        public Transform transform => this == null ? throw new InvalidOperationException(GetType().Name + " has been destroyed") : gameObject.transform;
        public string tag => gameObject.tag;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal override void OnDestroyed()
        {
            gameObject.Components.Remove(this);
            Engine.Send(this, "OnDisable");
            Engine.Send(this, "OnDestroy");
        }
    }

    public sealed class Transform : Component
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the routine to its first yield now and steps it once a frame after Update.</summary>
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.Start(this, routine);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute { }

    public sealed class Camera : Behaviour
    {
        private float[] _cull = new float[32];
        private readonly Dictionary<CameraEvent, List<CommandBuffer>> _buffers = new();

        /// <summary>The enabled camera tagged MainCamera.</summary>
        public static Camera main => Live.OfType<Camera>().FirstOrDefault(c => c.enabled && c.tag == "MainCamera");

        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public float depth { get; set; }
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderTexture targetTexture { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public bool useOcclusionCulling { get; set; } = true;

        /// <summary>One distance per layer, copied in and out as in the engine.</summary>
        public float[] layerCullDistances
        {
            get => (float[])_cull.Clone();
            set => _cull = (float[])value.Clone();
        }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (!_buffers.TryGetValue(evt, out var list)) _buffers[evt] = list = new();
            list.Add(buffer);
        }

        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (_buffers.TryGetValue(evt, out var list)) list.Remove(buffer);
        }

        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) =>
            _buffers.TryGetValue(evt, out var list) ? list.ToArray() : Array.Empty<CommandBuffer>();
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class Light : Behaviour
    {
        public LightShadowResolution shadowResolution { get; set; } = LightShadowResolution.FromQualitySettings;
    }

    public struct LOD
    {
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }

        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;
    }

    public sealed class LODGroup : Component
    {
        private LOD[] _lods = Array.Empty<LOD>();
        public void SetLODs(LOD[] lods) => _lods = lods;
        public LOD[] GetLODs() => _lods;
        public void RecalculateBounds() { }
    }

    public sealed class Material : Object
    {
        internal Material() { }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new();
        private static readonly Dictionary<int, object> Globals = new();

        internal Shader() { }

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }

        public static void SetGlobalFloat(string name, float value) => Globals[PropertyToID(name)] = value;
        public static void SetGlobalFloat(int nameID, float value) => Globals[nameID] = value;
        public static void SetGlobalColor(string name, Color value) => Globals[PropertyToID(name)] = value;
        public static float GetGlobalFloat(string name) => Globals.TryGetValue(PropertyToID(name), out var v) ? (float)v : 0f;
        public static Color GetGlobalColor(string name) => Globals.TryGetValue(PropertyToID(name), out var v) ? (Color)v : default;
    }

    public class Texture : Object
    {
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// Width and height are ignored.
        /// </summary>
        public Texture2D(int width, int height) { }
    }

    public struct RenderTextureDescriptor
    {
        public int width;
        public int height;
        public RenderTextureFormat colorFormat;
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            this.width = width;
            this.height = height;
            this.format = format;
        }

        /// <summary>What was drawn into the texture.</summary>
        public string Text { get; set; } = "";
        public int width { get; }
        public int height { get; }
        public RenderTextureFormat format { get; }
        public int antiAliasing { get; set; } = 1;
        public RenderTextureDescriptor descriptor => new() { width = width, height = height, colorFormat = format };

        /// <summary>
        /// Create always succeeds, and Release frees nothing, so the texture's text stays readable
        /// afterwards.
        /// </summary>
        public bool Create() => true;
        public void Release() { }

        /// <summary>
        /// Each call makes a new texture, and ReleaseTemporary destroys it at once; Unity pools
        /// temporaries and may hand a released one out again.
        /// </summary>
        public static RenderTexture GetTemporary(RenderTextureDescriptor desc) => new(desc.width, desc.height, 0, desc.colorFormat);
        public static void ReleaseTemporary(RenderTexture temp) => Destroy(temp);
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => dest.Text = TextOf(source);

        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) =>
            dest.Text = $"{mat.name}[{pass}]({TextOf(source)})";

        private static string TextOf(Texture t) => t is RenderTexture rt ? rt.Text : t.name;
    }

    public sealed class AssetBundle : Object
    {
        private AssetBundle() { }

        /// <summary>Opens an existing file; null when there is none.</summary>
        public static AssetBundle LoadFromFile(string path) => File.Exists(path) ? new AssetBundle { name = Path.GetFileName(path) } : null;

        /// <summary>Gives a stand-in asset of the asked type and name.</summary>
        public T LoadAsset<T>(string name) where T : Object
        {
            // An asset is made for any name, so loading never gives null here, unlike Unity, which
            // gives null for an asset the bundle lacks.
            var asset = (T)Activator.CreateInstance(typeof(T), true);
            asset.name = name;
            return asset;
        }
    }

    public static class QualitySettings
    {
        public static float shadowDistance { get; set; } = 150f;
        public static int shadowCascades { get; set; } = 4;
        public static ShadowResolution shadowResolution { get; set; } = ShadowResolution.VeryHigh;
        public static ShadowProjection shadowProjection { get; set; } = ShadowProjection.CloseFit;
        public static float lodBias { get; set; } = 1.5f;
    }

    /// <summary>Time only moves when the host runs a frame.</summary>
    public static class Time
    {
        public static float timeScale { get; set; } = 1f;
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }

        internal static void Advance(float seconds)
        {
            unscaledDeltaTime = seconds;
            unscaledTime += seconds;
            realtimeSinceStartup += seconds;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 here; Unity reports the real window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class SystemInfo
    {
        public static string graphicsDeviceName => "stand-in";
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;
        public static string processorType => RuntimeInformation.ProcessArchitecture.ToString();
        public static int processorCount => Environment.ProcessorCount;
    }

    public static class ScreenCapture
    {
        /// <summary>Writes a placeholder holding the screen's text.</summary>
        public static void CaptureScreenshot(string filename) => File.WriteAllText(filename, Engine.ScreenText);
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new();
        private static readonly HashSet<KeyCode> Down = new();

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        internal static void Press(KeyCode key)
        {
            if (Held.Add(key)) Down.Add(key);
        }

        internal static void Release(KeyCode key) => Held.Remove(key);
        internal static void ReleaseAll() => Held.Clear();
        internal static void EndFrame() => Down.Clear();
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Round(float f) => MathF.Round(f);
        public static int RoundToInt(float f) => (int)MathF.Round(f);
    }

    public static class LayerMask
    {
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character",
            "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid",
            "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker",
            "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", "", "smoke", "",
        };

        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color clear => new(0f, 0f, 0f, 0f);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new() { w = 1f };
    }

    public enum KeyCode
    {
        /// <summary>
        /// Values number from 0 here, unlike Unity's KeyCode, so only the names match; the config
        /// file and the command line both read keys by name.
        /// </summary>
        None, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftControl, RightControl, LeftShift, RightShift, LeftAlt, RightAlt,
    }

    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { Default, DefaultHDR, RFloat }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum RenderingPath { UsePlayerSettings = -1, Forward = 1, DeferredShading = 3 }
    public enum ShadowResolution { Low, Medium, High, VeryHigh }
    public enum ShadowProjection { CloseFit, StableFit }
    public enum LightShadowResolution { FromQualitySettings = -1, Low, Medium, High, VeryHigh }
}

namespace UnityEngine.Rendering
{
    /// <summary>Kept by the camera and readable back by name; its commands draw nothing here.</summary>
    public sealed class CommandBuffer
    {
        public string name { get; set; } = "";
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format) { }
        public void ReleaseTemporaryRT(int nameID) { }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) { }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass) { }
        public void SetRenderTarget(RenderTargetIdentifier rt) { }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) { }
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass) { }
        public void Release() { }
    }

    public readonly struct RenderTargetIdentifier
    {
        private readonly int _id;
        public RenderTargetIdentifier(BuiltinRenderTextureType type) => _id = -(int)type;
        private RenderTargetIdentifier(int nameID) => _id = nameID;
        public static implicit operator RenderTargetIdentifier(int nameID) => new(nameID);
    }

    /// <summary>Keeps the custom shader and the shader mode per built-in shader type.</summary>
    public static class GraphicsSettings
    {
        private static readonly Dictionary<BuiltinShaderType, Shader> Shaders = new();
        private static readonly Dictionary<BuiltinShaderType, BuiltinShaderMode> Modes = new();

        public static Shader GetCustomShader(BuiltinShaderType type) => Shaders.GetValueOrDefault(type);
        public static void SetCustomShader(BuiltinShaderType type, Shader shader) => Shaders[type] = shader;
        public static BuiltinShaderMode GetShaderMode(BuiltinShaderType type) => Modes.GetValueOrDefault(type, BuiltinShaderMode.UseBuiltin);
        public static void SetShaderMode(BuiltinShaderType type, BuiltinShaderMode mode) => Modes[type] = mode;

        internal static void Reset()
        {
            Shaders.Clear();
            Modes.Clear();
        }
    }

    public enum CameraEvent { BeforeImageEffectsOpaque = 12, BeforeImageEffects = 18 }
    public enum BuiltinRenderTextureType { CameraTarget = 2 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BuiltinShaderType { DeferredShading = 0 }
    public enum BuiltinShaderMode { Disabled, UseBuiltin, UseCustom }
    public enum GraphicsDeviceType { Null = 4 }
}
