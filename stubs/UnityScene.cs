// Stand-in for the host game's engine (not the real one): the scene graph, its components and materials.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Keeps a scene graph in memory. Each GameObject owns a list of components whose first entry
    /// is its Transform, and Transforms link parents and children. Destroying an object only flags
    /// it dead, so the overloaded bool and == then treat it as null. Instantiate deep-copies a
    /// GameObject tree with MemberwiseClone and lets each copied component adjust itself through
    /// uOnCloned, which Renderer uses to stop sharing its material array. MonoBehaviours are passed
    /// to PlayerLoop when they are added, cloned, woken or destroyed. Materials store their
    /// properties in a dictionary keyed by Shader.PropertyToID numbers.
    /// </summary>
    public enum ShadowCastingMode { Off = 0, On = 1 }
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5 }
}

namespace UnityEngine
{
    public class Object
    {
        internal bool uDead;
        string label = "";

        public virtual string name { get => label; set => label = value ?? ""; }

        public static implicit operator bool(Object _o) { return (object)_o != null && !_o.uDead; }
        public static bool operator ==(Object _a, Object _b)
        {
            bool an = !_a, bn = !_b;
            return an || bn ? an && bn : ReferenceEquals(_a, _b);
        }
        public static bool operator !=(Object _a, Object _b) { return !(_a == _b); }
        public override bool Equals(object _o) { return _o is Object o ? this == o : _o == null && !this; }
        public override int GetHashCode() { return base.GetHashCode(); }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        internal Object uCopy() { return (Object)MemberwiseClone(); }

        // No scenes are ever unloaded here, so every object already lives on.
        public static void DontDestroyOnLoad(Object _o) { }

        /// <summary>
        /// Destruction happens at once here: the object is flagged dead, a GameObject is unhooked
        /// from its parent, and a component leaves its object's list straight away, whereas Unity
        /// waits until the end of the current frame. A Transform is ignored without a message,
        /// where Unity refuses it with an error.
        /// </summary>
        public static void Destroy(Object _o)
        {
            if (!_o || _o is Transform)
            {
                return;
            }
            if (_o is GameObject g)
            {
                g.transform.uAttach(null);
                Kill(g);
            }
            else if (_o is Component c)
            {
                c.uGo.uComps.Remove(c);
                Kill(c);
            }
            else
            {
                _o.uDead = true;
            }
        }

        static void Kill(GameObject _g)
        {
            _g.uDead = true;
            foreach (Transform t in _g.transform.uKids)
            {
                Kill(t.uGo);
            }
            foreach (Component c in _g.uComps)
            {
                Kill(c);
            }
        }

        static void Kill(Component _c)
        {
            _c.uDead = true;
            if (_c is MonoBehaviour mb)
            {
                PlayerLoop.Drop(mb);
            }
        }

        public static T Instantiate<T>(T _original) where T : Object
        {
            return Instantiate(_original, null, false);
        }

        public static T Instantiate<T>(T _original, Transform _parent, bool _worldPositionStays = false) where T : Object
        {
            // Only a GameObject or a Component can be copied here, so any other Object, such as a
            // Material, throws, while Unity's Instantiate copies those as well.
            GameObject src = _original as GameObject ?? (_original as Component)?.uGo;
            if (!src)
            {
                throw new ArgumentException("The Object you want to instantiate is null or destroyed.");
            }
            List<MonoBehaviour> made = new List<MonoBehaviour>();
            GameObject go = Clone(src, made);
            go.name = src.name + "(Clone)";
            Transform t = go.transform, from = src.transform;
            if (_parent == null || _worldPositionStays)
            {
                t.localPosition = from.position;
                t.localRotation = from.rotation;
            }
            if (_parent != null)
            {
                t.SetParent(_parent, _worldPositionStays);
            }
            foreach (MonoBehaviour mb in made)
            {
                PlayerLoop.Add(mb);
            }
            return _original is GameObject ? go as T : go.uComps[src.uComps.IndexOf((Component)(Object)_original)] as T;
        }

        static GameObject Clone(GameObject _src, List<MonoBehaviour> _made)
        {
            GameObject go = new GameObject(_src.name) { layer = _src.layer, tag = _src.tag, uActive = _src.uActive };
            Transform t = go.transform, from = _src.transform;
            t.localPosition = from.localPosition;
            t.localRotation = from.localRotation;
            t.localScale = from.localScale;
            foreach (Component c in _src.uComps)
            {
                if (c is Transform)
                {
                    continue;
                }
                Component n = (Component)c.uCopy();
                n.uGo = go;
                n.uOnCloned();
                go.uComps.Add(n);
                if (n is MonoBehaviour mb)
                {
                    _made.Add(mb);
                }
            }
            foreach (Transform k in from.uKids)
            {
                Clone(k.uGo, _made).transform.uAttach(t);
            }
            return go;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> uComps = new List<Component>();
        internal bool uActive = true;
        readonly Transform tr;

        public int layer;
        public string tag = "Untagged";

        public GameObject(string _name)
        {
            name = _name;
            tr = new Transform();
            tr.uGo = this;
            uComps.Add(tr);
        }

        public Transform transform => tr;
        public bool activeSelf => uActive;
        public bool activeInHierarchy => uActive && (tr.parent == null || tr.parent.uGo.activeInHierarchy);

        public void SetActive(bool _value)
        {
            uActive = _value;
            if (_value && activeInHierarchy)
            {
                foreach (MonoBehaviour mb in GetComponentsInChildren<MonoBehaviour>())
                {
                    PlayerLoop.Wake(mb);
                }
            }
        }

        public T AddComponent<T>() where T : Component
        {
            T c = (T)Activator.CreateInstance(typeof(T), true);
            c.uGo = this;
            uComps.Add(c);
            if (c is MonoBehaviour mb)
            {
                PlayerLoop.Add(mb);
            }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in uComps)
            {
                if (c is T t)
                {
                    return t;
                }
            }
            return default(T);
        }

        public T[] GetComponentsInChildren<T>(bool _includeInactive = false)
        {
            List<T> found = new List<T>();
            if (_includeInactive || activeInHierarchy)
            {
                Collect(found, _includeInactive);
            }
            return found.ToArray();
        }

        void Collect<T>(List<T> _into, bool _includeInactive)
        {
            foreach (Component c in uComps)
            {
                if (c is T t)
                {
                    _into.Add(t);
                }
            }
            foreach (Transform k in tr.uKids)
            {
                if (_includeInactive || k.uGo.uActive)
                {
                    k.uGo.Collect(_into, _includeInactive);
                }
            }
        }
    }

    public class Component : Object
    {
        internal GameObject uGo;

        public GameObject gameObject => uGo;
        public Transform transform => uGo?.transform;
        public override string name { get => uGo != null ? uGo.name : base.name; set { if (uGo != null) uGo.name = value; else base.name = value; } }

        public T GetComponent<T>() { return uGo.GetComponent<T>(); }
        public T[] GetComponentsInChildren<T>(bool _includeInactive = false) { return uGo.GetComponentsInChildren<T>(_includeInactive); }

        internal virtual void uOnCloned() { }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class Transform : Component
    {
        internal Transform uUp;
        internal readonly List<Transform> uKids = new List<Transform>();

        internal Transform() { }

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => uUp; set => SetParent(value, true); }
        public int childCount => uKids.Count;
        public Transform GetChild(int _index) { return uKids[_index]; }

        public Vector3 position
        {
            get => uUp != null ? uUp.TransformPoint(localPosition) : localPosition;
            set => localPosition = uUp != null ? uUp.InverseTransformPoint(value) : value;
        }

        public Quaternion rotation
        {
            get => uUp != null ? uUp.rotation * localRotation : localRotation;
            set => localRotation = uUp != null ? Quaternion.Inverse(uUp.rotation) * value : value;
        }

        public Vector3 lossyScale => uUp != null ? Vector3.Scale(uUp.lossyScale, localScale) : localScale;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 _p)
        {
            Vector3 p = localPosition + localRotation * Vector3.Scale(localScale, _p);
            return uUp != null ? uUp.TransformPoint(p) : p;
        }

        public Vector3 InverseTransformPoint(Vector3 _p)
        {
            Vector3 p = Quaternion.Inverse(localRotation) * ((uUp != null ? uUp.InverseTransformPoint(_p) : _p) - localPosition);
            Vector3 s = localScale;
            return new Vector3(Div(p.x, s.x), Div(p.y, s.y), Div(p.z, s.z));
        }

        static float Div(float _a, float _b) { return _b != 0f ? _a / _b : 0f; }

        public Vector3 InverseTransformDirection(Vector3 _d) { return Quaternion.Inverse(rotation) * _d; }

        public void SetParent(Transform _parent, bool _worldPositionStays)
        {
            for (Transform t = _parent; t != null; t = t.uUp)
            {
                if (t == this)
                {
                    return;
                }
            }
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            uAttach(_parent);
            if (_worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = _parent != null ? _parent.lossyScale : Vector3.one;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
        }

        internal void uAttach(Transform _parent)
        {
            uUp?.uKids.Remove(this);
            uUp = _parent;
            _parent?.uKids.Add(this);
        }

        public Transform Find(string _path)
        {
            Transform at = this;
            foreach (string part in _path.Split('/'))
            {
                at = at.uKids.Find(k => k.name == part);
                if (at == null)
                {
                    return null;
                }
            }
            return at;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<int, object> props = new Dictionary<int, object>();
        readonly HashSet<string> keywords = new HashSet<string>();

        public Shader shader;

        public Material(Shader _shader) { shader = _shader; }
        public Material(Material _source)
        {
            name = _source.name;
            shader = _source.shader;
            props = new Dictionary<int, object>(_source.props);
            keywords = new HashSet<string>(_source.keywords);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        /// <summary>
        /// This is true only once a value has been set on this material, whereas Unity's
        /// HasProperty asks whether the shader declares the property.
        /// </summary>
        public bool HasProperty(int _id) { return props.ContainsKey(_id); }
        public void SetInt(string _name, int _value) { props[Shader.PropertyToID(_name)] = _value; }
        public void SetFloat(string _name, float _value) { props[Shader.PropertyToID(_name)] = _value; }
        public void SetColor(string _name, Color _value) { props[Shader.PropertyToID(_name)] = _value; }
        public void SetTexture(string _name, Texture _value) { props[Shader.PropertyToID(_name)] = _value; }
        public Color GetColor(string _name) { return props.TryGetValue(Shader.PropertyToID(_name), out object v) && v is Color c ? c : Color.white; }
        public Texture GetTexture(int _id) { return props.TryGetValue(_id, out object v) ? v as Texture : null; }
        public void EnableKeyword(string _keyword) { keywords.Add(_keyword); }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

        public static int PropertyToID(string _name)
        {
            if (!ids.TryGetValue(_name, out int id))
            {
                ids[_name] = id = ids.Count + 1;
            }
            return id;
        }

        /// <summary>
        /// Any name yields a shader, made on the first request and reused after that, whereas Unity
        /// returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string _name)
        {
            if (!shaders.TryGetValue(_name, out Shader s))
            {
                shaders[_name] = s = new Shader { name = _name };
            }
            return s;
        }
    }

    public class Texture : Object
    {
    }

    public class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new Texture2D { name = "UnityWhite" };
    }

    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        bool own;

        public bool enabled = true;
        public UnityEngine.Rendering.ShadowCastingMode shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;

        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set => sharedMaterials = new[] { value };
        }

        public Material[] sharedMaterials
        {
            get => (Material[])mats.Clone();
            set { mats = (Material[])value.Clone(); own = false; }
        }

        // The first read gives this renderer its own copies, so the shared ones stay untouched.
        public Material[] materials
        {
            get
            {
                if (!own)
                {
                    own = true;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        mats[i] = mats[i] != null ? new Material(mats[i]) { name = mats[i].name + " (Instance)" } : null;
                    }
                }
                return (Material[])mats.Clone();
            }
            set => sharedMaterials = value;
        }

        public Material material
        {
            get
            {
                Material[] m = materials;
                return m.Length > 0 ? m[0] : null;
            }
            set => sharedMaterial = value;
        }

        internal override void uOnCloned()
        {
            mats = (Material[])mats.Clone();
            own = false;
        }
    }

    public class Collider : Component
    {
    }

    public class BoxCollider : Collider
    {
        public Vector3 size = Vector3.one;
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
    }
}
