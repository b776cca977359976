// Stands in for Unity 4's UnityEngine.Object, GameObject, Component, Behaviour, MonoBehaviour and Transform.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Object
	{
		internal bool destroyed;
		string objName = "";

		public virtual string name { get { return objName; } set { objName = value; } }

		static bool IsNull(Object o) => (object)o == null || o.destroyed;
		public static implicit operator bool(Object o) => !IsNull(o);
		public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
		public static bool operator !=(Object a, Object b) => !(a == b);
		public override bool Equals(object o) => base.Equals(o);
		public override int GetHashCode() => base.GetHashCode();
		public override string ToString() => name + " (" + GetType().Name + ")";

		public static void Destroy(Object o) { if (o != null) Engine.doomed.Add(o); }

		public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Engine.Clone(original, position, rotation);

		public static void DontDestroyOnLoad(Object o)
		{
			GameObject go = o as GameObject ?? (o as Component)?.gameObject;
			if (go != null) go.dontDestroy = true;
		}

		public static T FindObjectOfType<T>() { T[] all = FindObjectsOfType<T>(); return all.Length > 0 ? all[0] : default(T); }
		public static T[] FindObjectsOfType<T>()
		{
			List<T> found = new List<T>();
			foreach (GameObject go in Engine.objects) if (go.activeInHierarchy) found.AddRange(go.GetComponents<T>());
			return found.ToArray();
		}
	}

	public sealed class GameObject : Object
	{
		internal List<Component> components = new List<Component>();
		internal bool active = true, dontDestroy;
		/// <summary>
		/// Any string is accepted here, while Unity throws when a tag is assigned that is not
		/// defined in the tag manager.
		/// </summary>
		public string tag = "Untagged";
		/// <summary>
		/// Any int is accepted here, while Unity only allows layers 0 to 31.
		/// </summary>
		public int layer;
		public bool isStatic;
		public Transform transform { get; private set; }

		public GameObject(string name)
		{
			this.name = name;
			this.transform = new Transform();
			this.transform.go = this;
			this.components.Add(this.transform);
			Engine.objects.Add(this);
		}

		public GameObject gameObject => this;
		public bool activeSelf => active;
		public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
		public void SetActive(bool value)
		{
			active = value;
			if (value) Engine.Wake(this);
		}
		public bool CompareTag(string t) => tag == t;

		public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
		public Component AddComponent(Type type)
		{
			Component c = (Component)Activator.CreateInstance(type, true);
			c.go = this;
			components.Add(c);
			if (c is MonoBehaviour b && activeInHierarchy) Engine.Awaken(b);
			return c;
		}

		public T GetComponent<T>() { foreach (Component c in components) if (c is T t) return t; return default(T); }
		public T[] GetComponents<T>() { List<T> l = new List<T>(); foreach (Component c in components) if (c is T t) l.Add(t); return l.ToArray(); }
		public T GetComponentInChildren<T>()
		{
			if (!activeInHierarchy) return default(T);
			T found = GetComponent<T>();
			for (int i = 0; found == null && i < transform.children.Count; i++) found = transform.GetChild(i).gameObject.GetComponentInChildren<T>();
			return found;
		}

		public Animation animation => GetComponent<Animation>();
		public Collider collider => GetComponent<Collider>();
		public Renderer renderer => GetComponent<Renderer>();
	}

	public class Component : Object
	{
		internal GameObject go;

		public GameObject gameObject => go;
		public Transform transform => go.transform;
		public override string name { get { return go.name; } set { go.name = value; } }
		public T GetComponent<T>() => go.GetComponent<T>();
		public Animation animation => go.animation;
		public Collider collider => go.collider;
		public Renderer renderer => go.renderer;
	}

	public class Behaviour : Component
	{
		/// <summary>
		/// This is a plain field in the stub, so changing it calls no OnEnable or OnDisable, unlike
		/// Unity's enabled property.
		/// </summary>
		public bool enabled = true;
	}

	public class MonoBehaviour : Behaviour
	{
		internal bool awoken, started;

		/// <summary>
		/// Returns nothing here, while Unity returns a Coroutine that another coroutine can yield
		/// on to wait for it.
		/// </summary>
		public void StartCoroutine(IEnumerator routine) { Engine.StartRoutine(this, routine); }
	}

	public enum Space { World, Self }

	public class Transform : Component, IEnumerable
	{
		Transform p;
		internal List<Transform> children = new List<Transform>();
		public Vector3 localPosition;
		public Quaternion localRotation = Quaternion.identity;
		public Vector3 localScale = Vector3.one;

		internal Transform() { }

		// Setting the parent keeps the world position, rotation and scale (Unity's SetParent default).
		public Transform parent {
			get { return p; }
			set {
				Vector3 pos = position, scale = lossyScale;
				Quaternion rot = rotation;
				if (p != null) p.children.Remove(this);
				p = value;
				if (p != null) p.children.Add(this);
				position = pos;
				rotation = rot;
				localScale = p == null ? scale : Divide(scale, p.lossyScale);
				Engine.Wake(gameObject);
			}
		}
		internal void Attach(Transform parent) { p = parent; parent?.children.Add(this); }
		public Transform GetChild(int index) => children[index];
		public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

		public Vector3 position {
			get { return p == null ? localPosition : p.TransformPoint(localPosition); }
			set { localPosition = p == null ? value : p.InverseTransformPoint(value); }
		}
		public Quaternion rotation {
			get { return p == null ? localRotation : p.rotation * localRotation; }
			set { localRotation = p == null ? value : Quaternion.Inverse(p.rotation) * value; }
		}
		/// <summary>
		/// Multiplies the scales per axis and ignores rotation, unlike Unity, where a rotated child
		/// of a non-uniformly scaled parent is skewed and its lossy scale changes with that
		/// rotation.
		/// </summary>
		public Vector3 lossyScale => p == null ? localScale : Vector3.Scale(p.lossyScale, localScale);
		public Vector3 eulerAngles => rotation.eulerAngles;
		public Vector3 forward => rotation * Vector3.forward;
		public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);

		public Vector3 TransformPoint(Vector3 v) => position + rotation * Vector3.Scale(lossyScale, v);
		public Vector3 InverseTransformPoint(Vector3 v) => Divide(Quaternion.Inverse(rotation) * (v - position), lossyScale);
		static Vector3 Divide(Vector3 a, Vector3 b)
		{
			return new Vector3(b.x == 0 ? 0 : a.x / b.x, b.y == 0 ? 0 : a.y / b.y, b.z == 0 ? 0 : a.z / b.z);
		}

		public void Translate(Vector3 v, Space space) { position += space == Space.World ? v : rotation * v; }
		public void Rotate(float x, float y, float z) { localRotation = localRotation * Quaternion.Euler(x, y, z); }
		public void LookAt(Vector3 target) { if (target != position) rotation = Quaternion.LookRotation(target - position); }
	}
}
