// Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement and TMPro): only the
// members TalmeVik API and its host call, so the plugin can run here. It is not Unity: there is no
// renderer, and the engine's frames are run by Engine.Frame.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Base of every engine object; a destroyed one compares equal to null.</summary>
    public class Object
    {
        internal bool Destroyed;

        public string name { get; set; }

        public static void Destroy(Object obj)
        {
            if (!obj) return;
            // In this stub destruction happens at once, OnDestroy included, so the object compares
            // equal to null right after the call. Unity defers destruction to the end of the
            // frame.
            obj.Destroyed = true;
            if (obj is GameObject go)
            {
                foreach (Component c in go.Components.ToArray()) Destroy(c);
            }
            else if (obj is MonoBehaviour b)
            {
                Engine.Behaviours.Remove(b);
                Engine.Call(b, "OnDestroy");
            }
        }

        public static implicit operator bool(Object obj) => (object)obj != null && !obj.Destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;

        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Creates the component; a behaviour's Awake runs at once, as the engine does.</summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            c.name = name;
            Components.Add(c);
            if (c is MonoBehaviour b)
            {
                Engine.Behaviours.Add(b);
                Engine.Call(b, "Awake");
            }
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class Transform : Component
    {
    }

    public class RectTransform : Transform
    {
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Started;
    }

    public class Sprite : Object
    {
    }

    /// <summary>The engine's frames: what the player loop does, one call a frame.</summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();

        /// <summary>Advances the time, then runs Start (once) and Update on every live behaviour.</summary>
        public static void Frame(float deltaTime = 0.02f)
        {
            Time.frameCount++;
            Time.unscaledTime += deltaTime;
            MonoBehaviour[] live = Behaviours.ToArray();
            foreach (MonoBehaviour b in live)
            {
                if (!b || b.Started) continue;
                b.Started = true;
                Call(b, "Start");
            }
            foreach (MonoBehaviour b in live)
            {
                if (b) Call(b, "Update");
            }
        }

        /// <summary>Calls a message method by name, as the engine does, wherever it is declared.</summary>
        internal static void Call(MonoBehaviour b, string message)
        {
            for (Type t = b.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(b, null); }
                catch (TargetInvocationException e) { Console.WriteLine("[Unity] " + message + " of " + b.GetType().Name + " threw " + e.InnerException); }
                return;
            }
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public struct Color : IEquatable<Color>
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        /// <summary>Equal when the channels are within rounding of each other.</summary>
        public static bool operator ==(Color x, Color y)
        {
            float dr = x.r - y.r, dg = x.g - y.g, db = x.b - y.b, da = x.a - y.a;
            return dr * dr + dg * dg + db * db + da * da < 1e-10f;
        }

        public static bool operator !=(Color x, Color y) => !(x == y);

        public bool Equals(Color other) => this == other;

        public override bool Equals(object other) => other is Color c && this == c;

        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
    }

    public struct Vector2 : IEquatable<Vector2>
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static bool operator ==(Vector2 p, Vector2 q)
        {
            float dx = p.x - q.x, dy = p.y - q.y;
            return dx * dx + dy * dy < 1e-10f;
        }

        public static bool operator !=(Vector2 p, Vector2 q) => !(p == q);

        public bool Equals(Vector2 other) => this == other;

        public override bool Equals(object other) => other is Vector2 v && this == v;

        public override int GetHashCode() => HashCode.Combine(x, y);
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;

        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;

        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene _active;

        public static event Action<Scene, Scene> activeSceneChanged;

        /// <summary>Makes the named scene the active one and raises activeSceneChanged.</summary>
        public static void LoadScene(string sceneName)
        {
            // The scene switches and activeSceneChanged is raised before LoadScene returns, while
            // Unity completes a single-mode load in the next frame.
            Scene from = _active;
            _active = new Scene { name = sceneName };
            activeSceneChanged?.Invoke(from, _active);
        }
    }
}

namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.Object
    {
    }
}
