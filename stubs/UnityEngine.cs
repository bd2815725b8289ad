// Stand-in for the Unity engine and its Addressables: objects, components, assets and asset bundles,
// with no rendering; assets are blank objects that carry only their names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        // As Unity does, calls a message method such as Awake where the object's class has one, private ones too.
        internal static void SendMessage(object target, string methodName)
        {
            var method = target.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (method != null) ((Action)Delegate.CreateDelegate(typeof(Action), target, method))();
        }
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

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType);
            component.gameObject = this;
            components.Add(component);
            SendMessage(component, "Awake");
            // Start runs at once here, right after Awake; Unity calls it later, before the
            // component's first frame update.
            SendMessage(component, "Start");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// includeInactive is ignored, as objects in this stub have no active state; Unity skips
        /// inactive objects when it is false.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) => SelfAndDescendants().SelectMany(gameObject => gameObject.components.OfType<T>()).ToArray();

        private IEnumerable<GameObject> SelfAndDescendants() => new[] { this }.Concat(transform.children.SelectMany(child => child.gameObject.SelfAndDescendants()));
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public class Renderer : Component { }

    public class Shader : Object { }

    public class Material : Object
    {
        public Shader shader { get; set; }
    }

    public class Sprite : Object { }

    public class Mesh : Object { }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            var instance = new T();
            SendMessage(instance, "Awake");
            return instance;
        }
    }

    // A bundle here is a text file of asset names, one a line; the art itself is not there.
    public class AssetBundle : Object
    {
        private HashSet<string> assetNames;
        private readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        public static AssetBundle LoadFromStream(Stream stream)
        {
            using (var reader = new StreamReader(stream))
            {
                var names = reader.ReadToEnd().Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0);
                return new AssetBundle { assetNames = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase) };
            }
        }

        public T LoadAsset<T>(string name) where T : Object, new()
        {
            var key = name.Replace('\\', '/');
            if (!assetNames.Contains(key)) return null;
            if (!loaded.ContainsKey(key)) loaded[key] = new T { name = Path.GetFileNameWithoutExtension(key) };
            return loaded[key] as T;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        On
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        private static readonly Dictionary<object, Object> assets = new Dictionary<object, Object>();

        // The game registers its own assets under their keys.
        public static void Register(object key, Object asset) => assets[key] = asset;

        /// <summary>
        /// The result is ready at once here, and an unknown key gives null; Addressables loads
        /// asynchronously and fails the operation on an unknown key.
        /// </summary>
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object => new AsyncOperationHandle<T>(assets.TryGetValue(key, out var asset) ? asset as T : null);
    }

    public struct AsyncOperationHandle<T>
    {
        private readonly T result;

        public AsyncOperationHandle(T result)
        {
            this.result = result;
        }

        public T WaitForCompletion() => result;
    }
}
