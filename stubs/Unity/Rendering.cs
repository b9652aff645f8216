// Stand-in for Unity's rendering and animation components (Renderer, Material, Shader, Light, LineRenderer, ParticleSystem, Camera, Animator): value holders.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> PropertyIds = new Dictionary<string, int>();

        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Any non-empty name gets a shader, created on first request and reused afterwards;
            // Unity's Shader.Find returns null for a shader it cannot find.
            if (!Shaders.TryGetValue(name, out var s)) Shaders[name] = s = new Shader { name = name };
            return s;
        }

        public static int PropertyToID(string name)
        {
            if (!PropertyIds.TryGetValue(name, out int id)) PropertyIds[name] = id = PropertyIds.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();

        public Shader shader { get; set; }
        public Vector2 mainTextureOffset { get; set; }

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            mainTextureOffset = source.mainTextureOffset;
            _colors = new Dictionary<int, Color>(source._colors);
        }


        public void SetColor(int id, Color c) => _colors[id] = c;
        public void SetColor(string name, Color c) => SetColor(Shader.PropertyToID(name), c);
        public Color GetColor(int id) => _colors.TryGetValue(id, out var c) ? c : Color.white;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
    }

    /// <summary>Renderers are components with their own enabled flag.</summary>
    public class Renderer : Component
    {
        private bool _instanced;
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set
            {
                if (sharedMaterials.Length == 0) sharedMaterials = new[] { value };
                else { var m = (Material[])sharedMaterials.Clone(); m[0] = value; sharedMaterials = m; }
                _instanced = false;
            }
        }

        /// <summary>This renderer's own copy of its first material, made on first use (as in Unity).</summary>
        public Material material
        {
            get
            {
                Material shared = sharedMaterial;
                if (shared == null || _instanced) return shared;
                var copy = new Material(shared) { name = shared.name + " (Instance)" };
                sharedMaterial = copy;
                _instanced = true;
                return copy;
            }
            set => sharedMaterial = value;
        }
    }

    public class MeshRenderer : Renderer { }

    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }

    public struct Keyframe
    {
        public float time;
        public float value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    [Serializable]
    public class AnimationCurve
    {
        public Keyframe[] keys { get; set; }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? new Keyframe[0]; }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys { get; set; } = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];
        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve();
        public Gradient colorGradient { get; set; } = new Gradient();
        public LineTextureMode textureMode { get; set; }
        public int numCapVertices { get; set; }

        public int positionCount
        {
            get => _positions.Length;
            set => Array.Resize(ref _positions, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;
    }

    public class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public class ParticleSystem : Component
    {
        /// <summary>
        /// isPlaying starts true and only Stop changes it, since there is no Play here; in Unity it
        /// depends on playOnAwake and Play.
        /// </summary>
        public bool isPlaying { get; private set; } = true;

        /// <summary>Stops emitting (no particles are simulated, so there is nothing else to clear).</summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var p in withChildren ? gameObject.GetComponentsInChildren<ParticleSystem>(true) : new[] { this }) p.isPlaying = false;
        }
    }

    public class ParticleSystemRenderer : Renderer { }

    public class Camera : Behaviour
    {
        /// <summary>The first enabled camera tagged "MainCamera".</summary>
        public static Camera main => Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.isActiveAndEnabled && c.CompareTag("MainCamera"));
    }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";
        public int nameHash => Animator.StringToHash(name);
        public AnimatorControllerParameterType type { get; set; }
    }

    /// <summary>The controller an Animator runs: here, its name and its parameters.</summary>
    public class RuntimeAnimatorController : Object
    {
        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];
    }

    /// <summary>Holds parameter values by hash; no animation is evaluated.</summary>
    public class Animator : Behaviour
    {
        private readonly Dictionary<int, object> _values = new Dictionary<int, object>();

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public bool keepAnimatorStateOnDisable { get; set; }
        public float speed { get; set; } = 1f;
        public bool isInitialized => runtimeAnimatorController != null && isActiveAndEnabled;

        public AnimatorControllerParameter[] parameters =>
            isInitialized ? runtimeAnimatorController.parameters.ToArray() : new AnimatorControllerParameter[0];

        /// <summary>CRC-32 of the name, as Unity hashes parameter and state names.</summary>
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return (int)~crc;
        }

        /// <summary>Puts every parameter back to its default (false / 0).</summary>
        public void Rebind() => _values.Clear();

        /// <summary>
        /// Does nothing here, whereas Unity's Animator.Update advances the animation by deltaTime.
        /// </summary>
        public void Update(float deltaTime) { }

        public void SetBool(int id, bool v) => _values[id] = v;
        public void SetBool(string name, bool v) => SetBool(StringToHash(name), v);
        /// <summary>
        /// A trigger stays true until Rebind; in Unity a transition that uses a trigger resets it.
        /// </summary>
        public void SetTrigger(int id) => _values[id] = true;
        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
    }
}
