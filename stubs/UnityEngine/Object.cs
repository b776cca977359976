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

		public static void Destroy(Object o, float t = 0) { if (o != null) Engine.Destroy(o, t); }
		public static void DestroyImmediate(Object o) { if (o != null) Engine.DestroyNow(o); }

		public static Object Instantiate(Object original) => Engine.Clone(original, null, Quaternion.identity);
		public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Engine.Clone(original, position, rotation);
		internal Object ShallowCopy() => (Object)MemberwiseClone();

		public static void DontDestroyOnLoad(Object o)
		{
			GameObject go = o as GameObject ?? (o as Component)?.gameObject;
			if (go != null) go.dontDestroy = true;
		}

		public static T FindObjectOfType<T>() { T[] all = FindObjectsOfType<T>(); return all.Length > 0 ? all[0] : default(T); }
		public static T[] FindObjectsOfType<T>()
		{
			List<T> found = new List<T>();
			foreach (GameObject go in Engine.objects) {
				if (!go.activeInHierarchy) continue;
				if (go is T g) found.Add(g);
				foreach (Component c in go.components) if (c is T t) found.Add(t);
			}
			return found.ToArray();
		}
	}

	public sealed class GameObject : Object
	{
		internal List<Component> components = new List<Component>();
		internal bool active = true, dontDestroy;
		public string tag = "Untagged";
		public int layer;
		public bool isStatic;
		public Transform transform { get; private set; }

		public GameObject() : this("New Game Object") { }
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
		public Component GetComponent(Type type) { foreach (Component c in components) if (type.IsInstanceOfType(c)) return c; return null; }
		public T[] GetComponents<T>() { List<T> l = new List<T>(); foreach (Component c in components) if (c is T t) l.Add(t); return l.ToArray(); }
		public T GetComponentInChildren<T>()
		{
			if (!activeInHierarchy) return default(T);
			T found = GetComponent<T>();
			for (int i = 0; found == null && i < transform.childCount; i++) found = transform.GetChild(i).gameObject.GetComponentInChildren<T>();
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
		public string tag { get { return go.tag; } set { go.tag = value; } }
		public bool CompareTag(string t) => go.tag == t;
		public T GetComponent<T>() => go.GetComponent<T>();
		public Component GetComponent(Type type) => go.GetComponent(type);
		public T[] GetComponents<T>() => go.GetComponents<T>();
		public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();
		public Animation animation => go.animation;
		public Collider collider => go.collider;
		public Renderer renderer => go.renderer;
	}

	public class Behaviour : Component
	{
		public bool enabled = true;
	}

	public class MonoBehaviour : Behaviour
	{
		internal bool awoken, started;

		public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartRoutine(this, routine);
		public void StopAllCoroutines() { Engine.StopRoutines(this); }
	}

	[AttributeUsage(AttributeTargets.Field)]
	public sealed class SerializeField : Attribute { }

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
		public int childCount => children.Count;
		public Transform GetChild(int index) => children[index];
		public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
		public Transform Find(string name) => children.Find(c => c.name == name);

		public Vector3 position {
			get { return p == null ? localPosition : p.TransformPoint(localPosition); }
			set { localPosition = p == null ? value : p.InverseTransformPoint(value); }
		}
		public Quaternion rotation {
			get { return p == null ? localRotation : p.rotation * localRotation; }
			set { localRotation = p == null ? value : Quaternion.Inverse(p.rotation) * value; }
		}
		public Vector3 lossyScale => p == null ? localScale : Vector3.Scale(p.lossyScale, localScale);
		public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
		public Vector3 right => rotation * Vector3.right;
		public Vector3 up => rotation * Vector3.up;
		public Vector3 forward => rotation * Vector3.forward;
		public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);

		public Vector3 TransformPoint(Vector3 v) => position + rotation * Vector3.Scale(lossyScale, v);
		public Vector3 InverseTransformPoint(Vector3 v) => Divide(Quaternion.Inverse(rotation) * (v - position), lossyScale);
		static Vector3 Divide(Vector3 a, Vector3 b)
		{
			return new Vector3(b.x == 0 ? 0 : a.x / b.x, b.y == 0 ? 0 : a.y / b.y, b.z == 0 ? 0 : a.z / b.z);
		}

		public void Translate(Vector3 v, Space space = Space.Self) { position += space == Space.World ? v : rotation * v; }
		public void Rotate(Vector3 euler, Space space = Space.Self)
		{
			if (space == Space.Self) localRotation = localRotation * Quaternion.Euler(euler);
			else rotation = Quaternion.Euler(euler) * rotation;
		}
		public void Rotate(float x, float y, float z, Space space = Space.Self) { Rotate(new Vector3(x, y, z), space); }
		public void LookAt(Vector3 target) { if (target != position) rotation = Quaternion.LookRotation(target - position); }
	}
}
