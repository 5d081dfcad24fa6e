// Stand-in for Unity's scenes: there are no scene files, so the host registers by name what a scene holds.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace UnityEngine
{
    public class AsyncOperation
    {
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive,
    }

    public enum LocalPhysicsMode
    {
        None,
        Physics2D,
        Physics3D,
    }

    public struct LoadSceneParameters
    {
        public LoadSceneMode loadSceneMode;
        public LocalPhysicsMode localPhysicsMode;
    }

    public class Scene
    {
        internal GameObject root = new GameObject();

        public bool isLoaded { get; internal set; }

        public GameObject[] GetRootGameObjects() => new[] { root };
    }

    public static class SceneManager
    {
        static readonly Dictionary<string, Action<GameObject>> sceneFiles = new Dictionary<string, Action<GameObject>>();
        static readonly List<Scene> loadedScenes = new List<Scene>();

        // Stand-in only: what the scene of that name holds, put on its one root object.
        public static void AddScene(string sceneName, Action<GameObject> build)
        {
            sceneFiles[sceneName] = build;
        }

        // As in Unity, the scene is loaded in the next frame, and its behaviours awake then.
        public static Scene LoadScene(string sceneName, LoadSceneParameters parameters)
        {
            var scene = new Scene();
            scene.root.scene = scene;
            SynchronizationContext.Current.Post(_ =>
            {
                sceneFiles[sceneName](scene.root);
                scene.isLoaded = true;
                loadedScenes.Add(scene);
                foreach (var behaviour in scene.root.components)
                {
                    Application.Call(behaviour, "Awake");
                }
            }, null);
            return scene;
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            scene.isLoaded = false;
            loadedScenes.Remove(scene);
            return new AsyncOperation();
        }

        public static Scene GetActiveScene() => loadedScenes[0];

        internal static List<MonoBehaviour> Behaviours() => loadedScenes.SelectMany(e => e.root.components).ToList();
    }
}
