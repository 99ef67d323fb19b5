// Stand-in for the Unity engine, with its UNet networking and Addressables: not the engine, only the
// plain object model that the plug-in's code runs on. GameObjects hold components and children, and
// MonoBehaviour messages (Awake, OnEnable, OnDisable, Start, FixedUpdate, LateUpdate, OnDestroy) are
// sent by name. Time.Step plays one frame. There is no rendering; the world is a flat floor at y = 0;
// server, host and clients are one process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int lastId;

        private readonly int id = ++lastId;

        internal bool destroyed;

        public virtual string name { get; set; } = "";

        public int GetInstanceID() => id;

        /// <summary>
        /// False for null and for a destroyed object.
        /// </summary>
        public static implicit operator bool(Object obj) => obj != null && !obj.destroyed;

        /// <summary>
        /// Copies the hierarchy with new components of the same types and their public fields;
        /// references into the copied hierarchy point at the copies. The copy is live in the scene.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copies = new Dictionary<Object, Object>();
            GameObject copy = original.Copy(copies);

            foreach (KeyValuePair<Object, Object> pair in copies)
            {
                if (pair.Key is Component from && !(from is Transform))
                {
                    foreach (FieldInfo field in from.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                    {
                        object value = field.GetValue(from);
                        field.SetValue(pair.Value, value is Object obj && copies.TryGetValue(obj, out Object mapped) ? mapped : value);
                    }
                }
            }

            copy.name = original.name + "(Clone)";
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.Refresh();

            return copy;
        }

        /// <summary>
        /// Destroys at once: children first, then OnDisable and OnDestroy on the object's behaviours.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj)
            {
                return;
            }

            obj.destroyed = true;

            if (obj is GameObject gameObject)
            {
                foreach (Transform child in gameObject.transform.children.ToArray())
                {
                    Destroy(child.gameObject);
                }

                gameObject.transform.parent?.children.Remove(gameObject.transform);
                GameObject.all.Remove(gameObject);

                foreach (Component component in gameObject.components.ToArray())
                {
                    component.destroyed = true;
                    component.Refresh();
                }
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                component.Refresh();
            }
        }

        /// <summary>
        /// Objects in the scene only, never prefab assets; inactive ones only when asked.
        /// </summary>
        public static T[] FindObjectsOfType<T>(bool includeInactive = false) =>
            GameObject.all.Where(obj => includeInactive ? !obj.destroyed && obj.scene.isLoaded : obj.live).SelectMany(obj => obj.components.OfType<T>()).ToArray();

        public static void DontDestroyOnLoad(Object target) => ((target as Component)?.gameObject ?? (GameObject)target).persistent = true;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public struct Scene
    {
        public bool isLoaded;
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();

        /// <summary>
        /// True while the scene is unloading; persistent objects stay.
        /// </summary>
        private static bool unloading;

        internal readonly List<Component> components = new List<Component>();

        internal bool asset;

        internal bool persistent;

        private bool active = true;

        /// <summary>
        /// A GameObject built without a name is called "GameObject" here, while Unity names it "New
        /// Game Object".
        /// </summary>
        public GameObject(string name = "GameObject", params Type[] components)
        {
            this.name = name;
            transform = new Transform();
            Add(transform);
            all.Add(this);

            foreach (Type type in components)
            {
                AddComponent(type);
            }
        }

        public Transform transform { get; }

        public bool activeSelf => active;

        public bool activeInHierarchy => active && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        public Scene scene
        {
            get
            {
                GameObject root = transform.root.gameObject;

                return new Scene { isLoaded = !root.asset && !(unloading && !root.persistent) };
            }
        }

        /// <summary>
        /// Active in a loaded scene, so its behaviours get messages.
        /// </summary>
        internal bool live => !destroyed && activeInHierarchy && scene.isLoaded;

        /// <summary>
        /// A prefab asset: never in the scene, so its behaviours get no messages until a copy is made.
        /// </summary>
        internal static GameObject Asset(string name, params Type[] components)
        {
            var obj = new GameObject(name) { asset = true };

            foreach (Type type in components)
            {
                obj.AddComponent(type);
            }

            return obj;
        }

        /// <summary>
        /// Destroys every object of the scene but those kept with DontDestroyOnLoad.
        /// </summary>
        internal static void UnloadScene()
        {
            unloading = true;

            foreach (GameObject obj in all.Where(obj => !obj.asset && !obj.persistent && !obj.transform.parent).ToArray())
            {
                Destroy(obj);
            }

            unloading = false;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            Add(component);
            component.Refresh();

            return component;
        }

        private void Add(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();

            return component != null;
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t; t = t.parent)
            {
                if (t.gameObject.TryGetComponent(out T found))
                {
                    return found;
                }
            }

            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);

            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (includeInactive || activeInHierarchy)
            {
                found.AddRange(components.OfType<T>());

                foreach (Transform child in transform.children)
                {
                    child.gameObject.Collect(found, includeInactive);
                }
            }
        }

        public void SetActive(bool value)
        {
            active = value;
            Refresh();
        }

        /// <summary>
        /// Sends Awake, OnEnable and OnDisable to this object's and its children's behaviours as their
        /// state now asks.
        /// </summary>
        internal void Refresh()
        {
            foreach (Component component in components.ToArray())
            {
                component.Refresh();
            }

            foreach (Transform child in transform.children.ToArray())
            {
                child.gameObject.Refresh();
            }
        }

        internal GameObject Copy(Dictionary<Object, Object> copies)
        {
            var copy = new GameObject(name) { active = active };
            copies[this] = copy;
            copies[transform] = copy.transform;
            copy.transform.position = transform.position;
            copy.transform.rotation = transform.rotation;

            foreach (Component component in components.Where(component => !(component is Transform)))
            {
                var clone = (Component)Activator.CreateInstance(component.GetType());
                copy.Add(clone);
                copies[component] = clone;

                if (component is Behaviour behaviour)
                {
                    ((Behaviour)clone).on = behaviour.on;
                }
            }

            foreach (Transform child in transform.children)
            {
                GameObject childCopy = child.gameObject.Copy(copies);
                childCopy.transform.parentTransform = copy.transform;
                copy.transform.children.Add(childCopy.transform);
            }

            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        internal virtual void Refresh()
        {
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);

        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        public T[] GetComponents<T>() => gameObject.GetComponents<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        internal Transform parentTransform;

        public Vector3 position;

        public Quaternion rotation = Quaternion.identity;

        public Vector3 forward => rotation * Vector3.forward;

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
                gameObject.Refresh();
            }
        }

        public Transform root => parent ? parent.root : this;

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t; t = t.parent)
            {
                if (t == parent)
                {
                    return true;
                }
            }

            return false;
        }
    }

    public class Behaviour : Component
    {
        internal bool on = true;

        public bool enabled
        {
            get => on;
            set
            {
                on = value;
                Refresh();
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        private bool awake;

        private bool started;

        /// <summary>
        /// True between OnEnable and OnDisable.
        /// </summary>
        internal bool running;

        internal override void Refresh()
        {
            bool live = !destroyed && gameObject.live;

            if (live && !awake)
            {
                awake = true;
                Send("Awake");
            }

            if (live && enabled != running)
            {
                running = enabled;
                Send(running ? "OnEnable" : "OnDisable");
            }
            else if (!live && running)
            {
                running = false;
                Send("OnDisable");
            }

            if (destroyed && awake)
            {
                awake = false;
                Send("OnDestroy");
            }
        }

        /// <summary>
        /// One frame's message; Start comes first, once, before the behaviour's first frame.
        /// </summary>
        internal void Frame(string message)
        {
            if (!running)
            {
                return;
            }

            if (!started)
            {
                started = true;
                Send("Start");
            }

            if (running)
            {
                Send(message);
            }
        }

        internal void Send(string message)
        {
            Type type = GetType();

            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }

                messages[(type, message)] = method;
            }

            try
            {
                method?.Invoke(this, null);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;

        public bool forceRenderingOff;
    }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public class Light : Behaviour
    {
    }

    public static class Time
    {
        public static float time;

        public static float deltaTime = 0.02f;

        public static float fixedDeltaTime = 0.02f;

        /// <summary>
        /// Plays frames: time moves on, then Start where due, FixedUpdate and LateUpdate on every
        /// running behaviour in the scene.
        /// </summary>
        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++)
            {
                time += deltaTime;
                MonoBehaviour[] running = Object.FindObjectsOfType<MonoBehaviour>();

                foreach (string message in new[] { "FixedUpdate", "LateUpdate" })
                {
                    foreach (MonoBehaviour behaviour in running)
                    {
                        behaviour.Frame(message);
                    }
                }
            }
        }
    }

    public static class Debug
    {
        public static void Log(object message) => System.Console.WriteLine(message);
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

        public static Vector3 up => new Vector3(0f, 1f, 0f);

        public static Vector3 down => new Vector3(0f, -1f, 0f);

        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public float magnitude => (float)Math.Sqrt(Dot(this, this));

        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : default;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);

        public static Vector3 operator -(Vector3 a, Vector3 b) => a + -b;

        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);

        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static Vector3 operator /(Vector3 a, float d) => a * (1f / d);

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal) => vector - planeNormal * (Dot(vector, planeNormal) / Dot(planeNormal, planeNormal));

        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x;

        public float y;

        public float z;

        public float w;

        public static Quaternion identity => new Quaternion { w = 1f };

        /// <summary>
        /// Turns about the up axis only, toward the forward direction's heading.
        /// </summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            double half = Math.Atan2(forward.x, forward.z) / 2;

            return new Quaternion { y = (float)Math.Sin(half), w = (float)Math.Cos(half) };
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);

            return v + Vector3.Cross(u, Vector3.Cross(u, v) + v * q.w) * 2f;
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
    }

    public struct RaycastHit
    {
        public Vector3 point;
    }

    public static class Physics
    {
        /// <summary>
        /// The world is a floor at y = 0 on layer 0.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            Vector3 ray = direction.normalized;

            if ((layerMask & 1) == 0 || ray.y >= 0f || origin.y < 0f || origin.y / -ray.y > maxDistance)
            {
                return false;
            }

            hitInfo.point = origin + ray * (origin.y / -ray.y);

            return true;
        }
    }

    public enum TextureFormat
    {
        RGBA32 = 4,
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp,
    }

    public class Texture2D : Object
    {
        /// <summary>
        /// The format and mipChain arguments are ignored in this stub; no pixel storage is made.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; private set; }

        public int height { get; private set; }

        public TextureWrapMode wrapMode { get; set; }

        /// <summary>
        /// Takes the size from a PNG's header; false for anything else.
        /// </summary>
        public bool LoadImage(byte[] data)
        {
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature))
            {
                return false;
            }

            width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];

            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// The rect and pivot arguments are ignored in this stub; the sprite keeps only the
        /// texture.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }
}

namespace UnityEngine.AddressableAssets
{
    public struct AsyncOperationHandle<TObject>
    {
        internal TObject result;

        public TObject WaitForCompletion() => result;
    }

    public static class Addressables
    {
        /// <summary>
        /// The game's asset at that key, or null.
        /// </summary>
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key) =>
            new AsyncOperationHandle<TObject> { result = RoR2.GameAssets.Load(key as string) is TObject asset ? asset : default };
    }
}

namespace UnityEngine.Networking
{
    public struct NetworkInstanceId
    {
        public static readonly NetworkInstanceId Invalid = new NetworkInstanceId(uint.MaxValue);

        public NetworkInstanceId(uint value) => Value = value;

        public uint Value { get; }

        public bool IsEmpty() => Value == 0;

        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.Value == b.Value;

        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.Value != b.Value;

        public override bool Equals(object obj) => obj is NetworkInstanceId other && other == this;

        public override int GetHashCode() => (int)Value;

        public override string ToString() => Value.ToString();
    }

    public struct NetworkSceneId
    {
        public NetworkSceneId(uint value) => Value = value;

        public uint Value { get; }

        public bool IsEmpty() => Value == 0;
    }

    public class NetworkConnection
    {
        public bool isReady = true;
    }

    public static class NetworkServer
    {
        private static uint lastNetId;

        public static bool active;

        /// <summary>
        /// The remote players' connections; the host's own is in localConnections.
        /// </summary>
        public static readonly List<NetworkConnection> connections = new List<NetworkConnection>();

        public static readonly List<NetworkConnection> localConnections = new List<NetworkConnection>();

        /// <summary>
        /// Spawning only assigns the next netId and rebuilds observers, with no spawn message and
        /// no OnStartServer or OnStartClient calls, unlike UNet; with the server inactive it
        /// silently does nothing.
        /// </summary>
        public static void Spawn(GameObject obj)
        {
            if (active && obj.TryGetComponent(out NetworkIdentity identity))
            {
                identity.netId = new NetworkInstanceId(++lastNetId);
                identity.RebuildObservers(true);
            }
        }

        /// <summary>
        /// No destroy message is sent to any client in this stub, unlike UNet; only local
        /// OnNetworkDestroy calls and an immediate Object.Destroy happen.
        /// </summary>
        public static void Destroy(GameObject obj)
        {
            foreach (NetworkBehaviour behaviour in obj.GetComponents<NetworkBehaviour>())
            {
                behaviour.OnNetworkDestroy();
            }

            Object.Destroy(obj);
        }
    }

    public static class NetworkClient
    {
        public static bool active;
    }

    public class NetworkIdentity : MonoBehaviour
    {
        public NetworkSceneId sceneId;

        public NetworkInstanceId netId { get; internal set; }

        public List<NetworkConnection> observers { get; private set; }

        /// <summary>
        /// Asks the behaviours for the observers, or takes every ready connection when none answers,
        /// and tells the host whether it sees the object.
        /// </summary>
        public void RebuildObservers(bool initialize)
        {
            var set = new HashSet<NetworkConnection>();
            bool custom = false;

            foreach (NetworkBehaviour behaviour in GetComponents<NetworkBehaviour>())
            {
                custom |= behaviour.OnRebuildObservers(set, initialize);
            }

            if (!custom)
            {
                set.UnionWith(NetworkServer.connections.Concat(NetworkServer.localConnections).Where(conn => conn.isReady));
            }

            observers = set.ToList();

            foreach (NetworkConnection local in NetworkServer.localConnections)
            {
                foreach (NetworkBehaviour behaviour in GetComponents<NetworkBehaviour>())
                {
                    behaviour.OnSetLocalVisibility(set.Contains(local));
                }
            }
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool isServer => NetworkServer.active && !netId.IsEmpty();

        public NetworkInstanceId netId => TryGetComponent(out NetworkIdentity identity) ? identity.netId : default;

        public uint syncVarDirtyBits { get; private set; }

        public void SetDirtyBit(uint dirtyBit) => syncVarDirtyBits |= dirtyBit;

        public virtual bool OnCheckObserver(NetworkConnection conn) => true;

        public virtual bool OnRebuildObservers(HashSet<NetworkConnection> observers, bool initialize) => false;

        public virtual void OnSetLocalVisibility(bool vis)
        {
        }

        public virtual void OnStartClient()
        {
        }

        public virtual void OnNetworkDestroy()
        {
        }

        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) => false;

        public virtual void OnDeserialize(NetworkReader reader, bool initialState)
        {
        }
    }

    public class NetworkWriter
    {
        private readonly System.IO.MemoryStream stream = new System.IO.MemoryStream();

        /// <summary>
        /// Values are written seven bits at a time, low bits first, with the high bit marking that
        /// more bytes follow; UNet packs values by byte ranges instead, so the bytes here do not
        /// match what UNet writes. For example, 300 becomes 0xAC 0x02 here.
        /// </summary>
        public void WritePackedUInt32(uint value)
        {
            do
            {
                stream.WriteByte((byte)(value > 0x7F ? value & 0x7F | 0x80 : value));
                value >>= 7;
            }
            while (value != 0);
        }

        public void Write(NetworkInstanceId value) => WritePackedUInt32(value.Value);

        public void Write(bool value) => stream.WriteByte(value ? (byte)1 : (byte)0);

        public byte[] ToArray() => stream.ToArray();
    }

    public class NetworkReader
    {
        private readonly byte[] buffer;

        private int position;

        public NetworkReader(byte[] buffer) => this.buffer = buffer;

        /// <summary>
        /// Reads the seven-bits-per-byte layout that WritePackedUInt32 writes; reading past the end
        /// of the buffer throws an IndexOutOfRangeException here rather than UNet's own error.
        /// </summary>
        public uint ReadPackedUInt32()
        {
            uint value = 0;

            for (int shift = 0; ; shift += 7)
            {
                byte b = buffer[position++];
                value |= (uint)(b & 0x7F) << shift;

                if (b < 0x80)
                {
                    return value;
                }
            }
        }

        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(ReadPackedUInt32());

        public bool ReadBoolean() => buffer[position++] != 0;
    }
}
