// Stand-in for the Unity engine: a plain working replacement for the members the plug-in and the
// other stand-ins call. Nothing is rendered; frames advance only when the host calls Frame.Step.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string _name = "";
        internal bool destroyed;

        public virtual string name { get => _name; set => _name = value; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>Takes effect at the end of the current frame, as in Unity.</summary>
        public static void Destroy(Object obj)
        {
            if (obj != null)
            {
                Frame.PendingDestroy.Add(obj);
            }
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);

        /// <summary>
        /// Copies a whole GameObject hierarchy with its components; [Serializable] classes held in
        /// fields are copied, references to other Objects stay as they are.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject source = original as GameObject ?? throw new NotSupportedException("Only GameObjects are instantiated here.");
            GameObject copy = CopyHierarchy(source);
            copy.name = source.name + "(Clone)";
            copy.transform.parent = parent;
            return copy as T;
        }

        private static GameObject CopyHierarchy(GameObject source)
        {
            var copy = new GameObject(source.name);
            copy.SetActive(source.activeSelf);
            foreach (Component component in source.Components.Where(c => !(c is Transform)))
            {
                // MemberwiseClone copies the awoken flag too, so no Awake runs on the copy,
                // whereas Unity runs Awake on an active instantiated object.
                var clone = (Component)component.MemberwiseClone();
                clone.gameObject = copy;
                for (Type type = clone.GetType(); type != typeof(Component); type = type.BaseType)
                {
                    // All instance fields are copied here, private and non-serialised ones
                    // included, whereas Unity copies only serialised fields.
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        field.SetValue(clone, CopyValue(field.GetValue(clone)));
                    }
                }

                copy.Components.Add(clone);
            }

            foreach (Transform child in source.transform.Children)
            {
                CopyHierarchy(child.gameObject).transform.parent = copy.transform;
            }

            return copy;
        }

        private static object CopyValue(object value)
        {
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++)
                {
                    copy.SetValue(CopyValue(copy.GetValue(i)), i);
                }

                return copy;
            }

            Type type = value?.GetType();
            if (value is IList list && type.IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(type);
                foreach (object item in list)
                {
                    copy.Add(CopyValue(item));
                }

                return copy;
            }

            if (type == null || type.IsValueType || value is Object || !type.IsDefined(typeof(SerializableAttribute), false))
            {
                return value;
            }

            object clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(value, null);
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                field.SetValue(clone, CopyValue(field.GetValue(clone)));
            }

            return clone;
        }
    }

    public sealed class GameObject : Object
    {
        /// <summary>Live GameObjects without a parent; the Jotunn stand-in finds the game's prefabs here.</summary>
        internal static readonly List<GameObject> Roots = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            var transform = new Transform { gameObject = this };
            Components.Add(transform);
            Roots.Add(this);
        }

        public Transform transform => (Transform)Components[0];
        public bool activeSelf { get; private set; } = true;

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        /// <summary>A MonoBehaviour's Awake runs at once, or when an inactive object is activated.</summary>
        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            Components.Add(component);
            // Only this object's own active flag is checked, whereas Unity needs the object active
            // in the hierarchy, with its parents.
            if (activeSelf)
            {
                Awake(component);
            }

            return component;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !activeSelf)
            {
                return new T[0];
            }

            return Components.OfType<T>()
                .Concat(transform.Children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive)))
                .ToArray();
        }

        public void SetActive(bool value)
        {
            activeSelf = value;
            if (value)
            {
                // Only this object's components wake here, whereas Unity also wakes those of its
                // active children.
                Components.ToList().ForEach(Awake);
            }
        }

        private static void Awake(Component component)
        {
            if (component is MonoBehaviour behaviour && !behaviour.awoken)
            {
                behaviour.awoken = true;
                behaviour.Call("Awake");
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public sealed class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();

        public Transform parent
        {
            get => _parent;
            set
            {
                if (_parent == null)
                {
                    GameObject.Roots.Remove(gameObject);
                }
                else
                {
                    _parent.Children.Remove(this);
                }

                _parent = value;
                if (value == null)
                {
                    GameObject.Roots.Add(gameObject);
                }
                else
                {
                    value.Children.Add(this);
                }
            }
        }

        public int childCount => Children.Count;

        public Transform GetChild(int index) => Children[index];

        /// <summary>
        /// Matches direct children by name only, whereas Unity also takes a slash-separated path.
        /// </summary>
        public Transform Find(string name) => Children.FirstOrDefault(child => child.name == name);
    }

    public class MonoBehaviour : Component
    {
        internal bool awoken;

        /// <summary>The first step runs at once; each `yield return` waits for the next frame.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext())
            {
                // Whatever the routine yields, wait objects included, it resumes at the next Step,
                // whereas Unity honours waits such as WaitForSeconds and runs nested routines.
                Frame.Coroutines.Add((this, routine));
            }
        }

        internal void Call(string message)
        {
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
        }
    }

    /// <summary>The stand-in's own frame loop, driven by the host; not part of Unity.</summary>
    public static class Frame
    {
        internal static readonly List<(MonoBehaviour Owner, IEnumerator Routine)> Coroutines = new List<(MonoBehaviour, IEnumerator)>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();

        /// <summary>
        /// Steps each waiting coroutine, then carries out this frame's Destroy calls. Returns
        /// whether coroutines still wait.
        /// </summary>
        public static bool Step()
        {
            foreach (var coroutine in Coroutines.ToList())
            {
                if (coroutine.Owner == null || !coroutine.Routine.MoveNext())
                {
                    Coroutines.Remove(coroutine);
                }
            }

            foreach (Object obj in PendingDestroy.ToList())
            {
                PendingDestroy.Remove(obj);
                if (obj is GameObject gameObject && !gameObject.destroyed)
                {
                    gameObject.transform.parent = null;
                    GameObject.Roots.Remove(gameObject);
                    DestroyHierarchy(gameObject);
                }
                else if (obj is Component component)
                {
                    // Destroying a single component calls no OnDestroy here, unlike Unity.
                    component.gameObject.Components.Remove(component);
                }

                obj.destroyed = true;
            }

            return Coroutines.Count > 0;
        }

        private static void DestroyHierarchy(GameObject gameObject)
        {
            gameObject.destroyed = true;
            foreach (Component component in gameObject.Components)
            {
                // OnDestroy is called here even on behaviours that never woke, whereas Unity calls
                // it only for objects that were once active.
                component.destroyed = true;
                (component as MonoBehaviour)?.Call("OnDestroy");
            }

            gameObject.transform.Children.ForEach(child => DestroyHierarchy(child.gameObject));
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake runs here, whereas Unity's CreateInstance calls it.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum FilterMode
    {
        Point,
        Bilinear
    }

    public sealed class Texture2D : Object
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            // The format and mip chain are ignored and no pixel data is kept.
            Reinitialize(width, height);
        }

        public int width { get; private set; }
        public int height { get; private set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public bool Reinitialize(int width, int height)
        {
            this.width = width;
            this.height = height;
            return true;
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
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
    }

    public sealed class Sprite : Object
    {
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            // Only the rect is kept; the texture, pivot and pixels per unit are dropped, so the
            // sprite has no texture.
            return new Sprite { rect = rect };
        }
    }

    public class Renderer : Component
    {
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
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
