// Stand-in for the Unity engine, which can't run here: only the members this project calls, and a
// plain frame loop (Engine) in place of the engine's player loop. No renderer, physics or input.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    public struct Vector2Int
    {
        public int x;
        public int y;

        public Vector2Int(int x, int y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine("Warning: " + message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("Error: " + message);
        }
    }

    public static class Time
    {
        // Seconds at the start of the current frame.
        public static float time { get; internal set; }
    }

    public static class Mathf
    {
        public static float Min(float a, float b)
        {
            return System.Math.Min(a, b);
        }
    }

    public static class Random
    {
        private static System.Random generator = new System.Random();

        public static void InitState(int seed)
        {
            generator = new System.Random(seed);
        }

        // The upper bound is excluded, as in Unity's integer overload.
        public static int Range(int minInclusive, int maxExclusive)
        {
            return generator.Next(minInclusive, maxExclusive);
        }
    }

    public class Object
    {
        internal bool destroyed;

        public static T FindObjectOfType<T>() where T : Object
        {
            return Engine.components.OfType<T>().FirstOrDefault();
        }

        public static void Destroy(Object target)
        {
            if (target is GameObject owner)
            {
                foreach (var component in owner.components)
                {
                    Destroy(component);
                }
            }
            target.destroyed = true;
            Engine.components.Remove(target as Component);
        }

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aIsNull = ReferenceEquals(a, null) || a.destroyed;
            bool bIsNull = ReferenceEquals(b, null) || b.destroyed;
            return aIsNull || bIsNull ? aIsNull == bIsNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return other is Object target && this == target;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    public class GameObject : Object
    {
        public string name;
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
        }

        public bool activeInHierarchy => !destroyed;

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            Engine.components.Add(component);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() where T : Component
        {
            return gameObject.components.OfType<T>().FirstOrDefault();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        // Runs the routine at once up to its first yield; the frame loop steps it from then on.
        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext())
            {
                Engine.coroutines.Add((this, routine, Engine.frameCount));
            }
        }
    }

    /// <summary>
    /// The frame loop: one RunFrame call is one frame. Start runs once for each new behaviour, then
    /// FixedUpdate and Update on each enabled one, then the coroutines, one step each.
    /// </summary>
    public static class Engine
    {
        public const float fixedStep = 0.02f;
        internal static readonly List<Component> components = new List<Component>();
        internal static readonly List<(MonoBehaviour owner, IEnumerator routine, int startFrame)> coroutines = new List<(MonoBehaviour, IEnumerator, int)>();
        internal static int frameCount;

        public static void RunFrame()
        {
            frameCount++;
            foreach (var behaviour in Behaviours().Where(b => !b.started))
            {
                behaviour.started = true;
                Call(behaviour, "Start");
            }
            foreach (var behaviour in Behaviours())
            {
                Call(behaviour, "FixedUpdate");
            }
            foreach (var behaviour in Behaviours())
            {
                Call(behaviour, "Update");
            }
            // A routine started in this frame waits for the next one.
            foreach (var coroutine in coroutines.ToList())
            {
                if (coroutine.owner.destroyed || (coroutine.startFrame < frameCount && !coroutine.routine.MoveNext()))
                {
                    coroutines.Remove(coroutine);
                }
            }
            Time.time += fixedStep;
        }

        // Empties the scene and resets the clock, as loading a new scene would.
        public static void ResetScene()
        {
            components.Clear();
            coroutines.Clear();
            frameCount = 0;
            Time.time = 0f;
        }

        private static List<MonoBehaviour> Behaviours()
        {
            return components.OfType<MonoBehaviour>().Where(b => b.enabled).ToList();
        }

        // Finds the method by name as Unity does: private ones and those of base classes too.
        private static void Call(MonoBehaviour behaviour, string methodName)
        {
            if (behaviour.destroyed || !behaviour.enabled)
            {
                return;
            }
            for (Type type = behaviour.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(behaviour, null);
                    return;
                }
            }
        }
    }
}
