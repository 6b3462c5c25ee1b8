/*
 * Stand-in for the Unity engine, which can't run here: the plain types and members that the
 * plug-in calls, plus what a host (example/) needs to drive them: components on a GameObject that
 * get the engine's messages, input, screen and frame time set by the host, and audio sources whose
 * time runs on as the host advances them. It renders and plays nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    /// <summary>
    /// Components sit in a per-object list and receive engine messages by name through reflection,
    /// with the inner exception rethrown as is. Input, screen height and frame time are static
    /// values that the host writes. An AudioSource keeps only play, pause and time state, which
    /// Advance moves on.
    /// </summary>
    public class Component
    {
        public GameObject gameObject { get; internal set; }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public sealed class GameObject
    {
        readonly List<Component> _components = new List<Component>();
        public string name;

        public GameObject(string name)
        {
            this.name = name;
        }

        /// <summary>Adds a component and runs its Awake at once, as the engine does.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T();
            component.gameObject = this;
            _components.Add(component);
            Message(component, "Awake");
            return component;
        }

        public T[] GetComponents<T>() where T : Component
        {
            return _components.OfType<T>().ToArray();
        }

        /// <summary>Calls the named method, public or not, on every component that has it.</summary>
        public void SendMessage(string methodName)
        {
            // A name that no component has is passed over in silence; Unity's SendMessage by
            // default logs an error when nothing receives it.
            foreach (var component in _components.ToArray())
            {
                Message(component, methodName);
            }
        }

        static void Message(Component component, string methodName)
        {
            var method = component.GetType().GetMethod(methodName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try
            {
                method?.Invoke(component, null);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }

    public sealed class AudioClip
    {
        public string name;
        public int samples;
        public int channels;
        public int frequency;
        float[] _data;

        public float length => frequency > 0 ? (float) samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            int offset = offsetSamples * channels;
            Array.Copy(data, 0, _data, offset, Math.Min(data.Length, _data.Length - offset));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public bool playOnAwake = true;
        public float spatialBlend;
        public float volume = 1f;
        public AudioClip clip;
        public float time;
        public bool isPlaying { get; private set; }
        /// <summary>Host side: paused by Pause and not yet resumed.</summary>
        public bool isPaused { get; private set; }

        public void Play()
        {
            isPlaying = clip != null;
            isPaused = false;
        }

        public void Stop()
        {
            isPlaying = false;
            isPaused = false;
            time = 0f;
        }

        public void Pause()
        {
            isPaused = isPlaying;
            isPlaying = false;
        }

        public void UnPause()
        {
            isPlaying = isPaused;
            isPaused = false;
        }

        /// <summary>Host side: playing audio runs on by seconds; a clip that reaches its end stops.</summary>
        public void Advance(float seconds)
        {
            if (!isPlaying)
            {
                return;
            }
            time += seconds;
            if (time >= clip.length)
            {
                Stop();
            }
        }
    }

    public sealed class Mesh
    {
        public int blendShapeCount { get; set; }
    }

    public sealed class SkinnedMeshRenderer : Component
    {
        readonly Dictionary<int, float> _weights = new Dictionary<int, float>();
        public Mesh sharedMesh;

        public void SetBlendShapeWeight(int index, float value)
        {
            _weights[index] = value;
        }

        public float GetBlendShapeWeight(int index)
        {
            return _weights.TryGetValue(index, out float w) ? w : 0f;
        }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max)
        {
            return value < min ? min : value > max ? max : value;
        }

        public static int Clamp(int value, int min, int max)
        {
            return value < min ? min : value > max ? max : value;
        }

        public static float Clamp01(float value)
        {
            return Clamp(value, 0f, 1f);
        }

        public static float Min(float a, float b)
        {
            return a < b ? a : b;
        }

        public static float Max(float a, float b)
        {
            return a > b ? a : b;
        }

        public static float Lerp(float a, float b, float t)
        {
            return a + (b - a) * Clamp01(t);
        }

        public static float Round(float f)
        {
            return (float) Math.Round(f);
        }

        public static float Ceil(float f)
        {
            return (float) Math.Ceiling(f);
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
        public float sqrMagnitude => x * x + y * y;

        public static Vector2 operator -(Vector2 a, Vector2 b)
        {
            return new Vector2(a.x - b.x, a.y - b.y);
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public static Quaternion identity => new Quaternion { w = 1f };
    }

    /// <summary>An affine transform: the bottom row is always 0 0 0 1.</summary>
    public struct Matrix4x4
    {
        public float m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23;

        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f };

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            float x = q.x, y = q.y, z = q.z, w = q.w;
            return new Matrix4x4
            {
                m00 = (1 - 2 * (y * y + z * z)) * s.x, m01 = 2 * (x * y - z * w) * s.y, m02 = 2 * (x * z + y * w) * s.z, m03 = pos.x,
                m10 = 2 * (x * y + z * w) * s.x, m11 = (1 - 2 * (x * x + z * z)) * s.y, m12 = 2 * (y * z - x * w) * s.z, m13 = pos.y,
                m20 = 2 * (x * z - y * w) * s.x, m21 = 2 * (y * z + x * w) * s.y, m22 = (1 - 2 * (x * x + y * y)) * s.z, m23 = pos.z,
            };
        }

        public Vector3 MultiplyPoint3x4(Vector3 p)
        {
            return new Vector3(m00 * p.x + m01 * p.y + m02 * p.z + m03,
                m10 * p.x + m11 * p.y + m12 * p.z + m13,
                m20 * p.x + m21 * p.y + m22 * p.z + m23);
        }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public bool Contains(Vector2 point)
        {
            return point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color yellow => new Color(1f, 1f, 0f, 1f);
    }

    public sealed class Texture2D
    {
        readonly int _width;
        readonly Color[] _pixels;

        public Texture2D(int width, int height)
        {
            _width = width;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color)
        {
            _pixels[y * _width + x] = color;
        }

        /// <summary>Would upload the pixels to the GPU; there is none here.</summary>
        public void Apply()
        {
        }
    }

    public enum KeyCode
    {
        None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Space, LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> _pressed = new HashSet<KeyCode>();
        static readonly bool[] _buttons = new bool[3];

        /// <summary>Pixels from the bottom-left corner of the screen.</summary>
        public static Vector3 mousePosition { get; set; }

        /// <summary>
        /// GetKeyDown answers exactly as GetKey does, true for as long as the host keeps the key
        /// set; in Unity it is true only in the frame the key went down.
        /// </summary>
        public static bool GetKeyDown(KeyCode key)
        {
            return _pressed.Contains(key);
        }

        public static bool GetKey(KeyCode key)
        {
            return _pressed.Contains(key);
        }

        public static bool GetMouseButton(int button)
        {
            return _buttons[button];
        }

        /// <summary>Host side: the keys that went down this frame and are held through it.</summary>
        public static void SetKeys(params KeyCode[] pressed)
        {
            _pressed.Clear();
            _pressed.UnionWith(pressed);
        }

        /// <summary>Host side: a mouse button goes down or up.</summary>
        public static void SetMouseButton(int button, bool down)
        {
            _buttons[button] = down;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// This value is settable and stays 1080 until a host changes it; Unity's Screen.height is
        /// read-only and reports the real screen.
        /// </summary>
        public static int height { get; set; } = 1080;
    }

    public static class Time
    {
        /// <summary>
        /// This value is settable and fixed at 1/60 s unless the host sets it, not measured per
        /// frame as in Unity, so elapsed time in tests is the frame count times this value.
        /// </summary>
        public static float deltaTime { get; set; } = 1f / 60f;
    }
}
