// Stand-in for the Unity engine, which can't be had here: only the members CoinSmashers' server calls,
// and the player's frame loop, which runs Awake, Start and Update of the live behaviours on one thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ContextMenu : Attribute
    {
        public ContextMenu(string itemName)
        {
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }
    }

    public class MonoBehaviour
    {
        internal bool started;

        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        // Scene objects here have no parents: as in Unity, the object itself is looked at first.
        public T GetComponentInParent<T>() => gameObject.GetComponent<T>();
    }

    public class GameObject
    {
        internal readonly List<MonoBehaviour> components = new List<MonoBehaviour>();

        public Scene scene { get; internal set; }

        // serialized: the fields that the scene file sets, e.g. new { port = 7777 }.
        public T AddComponent<T>(object serialized = null) where T : MonoBehaviour, new()
        {
            var component = new T { gameObject = this };
            foreach (var property in serialized?.GetType().GetProperties() ?? new PropertyInfo[0])
            {
                typeof(T).GetField(property.Name, Application.Members).SetValue(component, property.GetValue(serialized));
            }
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        // Scene objects here have no children: as in Unity, the object itself is looked at first.
        public T GetComponentInChildren<T>() => GetComponent<T>();
    }

    // Kept in a file beside the program, so that a saved value survives a restart.
    public static class PlayerPrefs
    {
        static readonly string path = Path.Combine(AppContext.BaseDirectory, "PlayerPrefs.json");
        static readonly Dictionary<string, string> values = File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) : new Dictionary<string, string>();

        public static string GetString(string key, string defaultValue) => values.GetValueOrDefault(key, defaultValue);

        public static void SetString(string key, string value)
        {
            values[key] = value;
        }

        /// <summary>
        /// Values reach the file only here; Unity also writes them when the application quits.
        /// </summary>
        public static void Save()
        {
            File.WriteAllText(path, JsonSerializer.Serialize(values));
        }
    }

    public static class Application
    {
        internal const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        // What the Unity player does: loads the first scene, then runs the frames on this thread for good.
        public static void Run(string firstScene)
        {
            var context = new FrameContext();
            SynchronizationContext.SetSynchronizationContext(context);
            SceneManager.LoadScene(firstScene, new LoadSceneParameters());
            while (true)
            {
                context.RunPosted();
                foreach (var behaviour in SceneManager.Behaviours())
                {
                    if (!behaviour.started)
                    {
                        behaviour.started = true;
                        Call(behaviour, "Start");
                    }
                    Call(behaviour, "Update");
                }
                Thread.Sleep(10);
            }
        }

        // As in Unity, an exception is logged and the frame goes on.
        internal static void Call(MonoBehaviour behaviour, string method)
        {
            try
            {
                // A Start returning IEnumerator is not run as a coroutine, as Unity would run it.
                behaviour.GetType().GetMethod(method, Members, Type.EmptyTypes)?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.Log(e.InnerException);
            }
        }

        // Continuations of an await on the frame thread resume there, in the next frame.
        class FrameContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback, object)> posted = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback callback, object state)
            {
                posted.Enqueue((callback, state));
            }

            public void RunPosted()
            {
                for (int count = posted.Count; count > 0 && posted.TryDequeue(out var work); count--)
                {
                    try
                    {
                        work.Item1(work.Item2);
                    }
                    catch (Exception e)
                    {
                        Debug.Log(e);
                    }
                }
            }
        }
    }
}
