// Stand-in for the Unity engine (UnityEngine), which does not run here: only the members that the
// plug-in, the example and the tests call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        // Unity's bool check: false for a missing object
        public static implicit operator bool(Object obj) => !(obj is null);

        // Calls a message method such as Awake or Start, private or not, as Unity does
        internal void SendMessage(string methodName) => Invoke(() =>
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(this, null));

        // Lets an exception thrown by a method called through reflection come out as it is
        internal static object Invoke(Func<object> call)
        {
            try
            {
                return call();
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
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

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            component.SendMessage("Awake");
            component.SendMessage("Start");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        // Inactive objects are not modelled, so includeInactive makes no difference here
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            components.OfType<T>().Concat(transform.children.SelectMany(child =>
                child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public void SetParent(Transform parent) => parent.children.Add(this);
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Renderer : Component
    {
    }

    public class ScriptableObject : Object
    {
        // Unity calls Awake as the instance is created
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            var instance = new T();
            instance.SendMessage("Awake");
            return instance;
        }
    }

    public class Shader : Object
    {
    }

    public class Material : Object
    {
        public Shader shader { get; set; }
    }

    public class Mesh : Object
    {
    }

    public class Sprite : Object
    {
    }

    // A bundle here lists its asset paths, one a line; each asset is made on its first load
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static AssetBundle LoadFromStream(Stream stream)
        {
            if (stream == null)
                return null;

            var bundle = new AssetBundle();
            using (var reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                    bundle.assets[line] = null;
            }

            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object, new()
        {
            if (!assets.TryGetValue(name, out Object asset))
                return null;

            if (asset == null)
                assets[name] = asset = new T { name = Path.GetFileNameWithoutExtension(name.Replace('\\', '/')) };

            return asset as T;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        On = 1,
    }
}
