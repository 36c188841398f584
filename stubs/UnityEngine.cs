// Stand-in for the Unity engine, which no registry serves: only the members that the plug-in and
// the example call, enough for the plug-in's code to run outside the game.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        // A destroyed object tests false in the engine; here only a missing one does.
        public static implicit operator bool(Object exists) => exists != null;

        // Runs a message such as Awake or Start, whatever its access, as the engine does.
        internal void Run(string message) => GetType()
            .GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            ?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            var instance = new T();
            instance.Run("Awake");
            return instance;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public void SetParent(Transform parent) => parent.children.Add(this);
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        // Awake and Start run at once, as the engine runs them before the first frame.
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            component.Run("Awake");
            component.Run("Start");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        // Depth first: this object's components, then each child's in turn. Nothing here is inactive.
        public T[] GetComponentsInChildren<T>(bool includeInactive) => ComponentsInChildren<T>().ToArray();

        private IEnumerable<T> ComponentsInChildren<T>() => components.OfType<T>()
            .Concat(transform.children.SelectMany(child => child.gameObject.ComponentsInChildren<T>()));
    }

    public class Renderer : Component
    {
    }

    public class Material : Object
    {
        public Shader shader;
    }

    public class Shader : Object
    {
    }

    public class Sprite : Object
    {
    }

    public class Mesh : Object
    {
    }

    // The placeholder bundle lists the names of its assets, one a line. Each asset is blank, made on
    // its first load and given again on every later one.
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static AssetBundle LoadFromStream(Stream stream)
        {
            var bundle = new AssetBundle();
            using (var reader = new StreamReader(stream))
            {
                for (string line; (line = reader.ReadLine()) != null;)
                {
                    bundle.assets[line] = null;
                }
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object, new() =>
            assets.TryGetValue(name, out var asset) ? (assets[name] = asset ?? new T { name = name }) as T : null;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        // The game's own assets are not here: the asset at an address is a blank one named by it.
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object, new() =>
            new AsyncOperationHandle<T>(new T { name = key.ToString() });
    }

    public struct AsyncOperationHandle<T>(T result)
    {
        public T WaitForCompletion() => result;
    }
}
