// Stand-in for Unity's UnityEngine, the engine of Risk of Rain 2: only the members that are called.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
    public class Object {
        public string name { get; set; }

        public static implicit operator bool(Object exists) {
            return exists != null;
        }
    }

    public class Component: Object {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour: Component { }

    public class Transform: Component {
        internal readonly List<Transform> children = new List<Transform>();

        /// <summary>
        /// Only adds to the new parent's children; Unity also removes the transform from its old
        /// parent and sets its parent.
        /// </summary>
        public void SetParent(Transform parent) {
            parent.children.Add(this);
        }
    }

    public class GameObject: Object {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name) {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T: Component, new() {
            T component = new T() { gameObject = this, name = name };
            components.Add(component);
            // Calls Start at once; Unity calls Awake at once and Start later, before the
            // component's first update.
            typeof(T).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() {
            return components.OfType<T>().FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive) {
            return components.OfType<T>().Concat(transform.children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }
    }

    public class ScriptableObject: Object {
        /// <summary>
        /// Unity also calls the new instance's Awake here; this stub does not, so SkinDef.Awake
        /// never runs.
        /// </summary>
        public static T CreateInstance<T>() where T: ScriptableObject, new() {
            return new T();
        }
    }

    public class Renderer: Component { }

    public class Material: Object {
        public Shader shader;
    }

    public class Shader: Object { }

    public class Sprite: Object { }

    public class Mesh: Object { }

    public class AssetBundle: Object {
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        // Reads the names of the assets that the bundle holds, one a line.
        public static AssetBundle LoadFromStream(Stream stream) {
            AssetBundle bundle = new AssetBundle();
            foreach (string name in new StreamReader(stream).ReadToEnd().Split('\r', '\n')) {
                bundle.assets[name] = null;
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T: Object, new() {
            if (!assets.TryGetValue(name, out Object asset)) {
                return null;
            }
            if (asset == null) {
                assets[name] = asset = new T() { name = name };
            }
            return (T) asset;
        }
    }
}

namespace UnityEngine.Rendering {
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.AddressableAssets {
    public static class Addressables {
        private static readonly Dictionary<object, Object> assets = new Dictionary<object, Object>();

        // Stand-in only: the game registers its addressable assets here.
        public static void Register(object key, Object asset) {
            assets[key] = asset;
        }

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T: Object {
            return new AsyncOperationHandle<T>() { Result = (T) assets[key] };
        }
    }

    public struct AsyncOperationHandle<TObject> {
        public TObject Result;

        public TObject WaitForCompletion() {
            return Result;
        }
    }
}
