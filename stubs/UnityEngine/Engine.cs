// Stands in for Unity 4's player loop (messages, coroutines, destroys, scene loads, Instantiate) and its
// Time, Input, Screen, Application, Debug and coroutine yield types. Engine is the host's handle on the loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
	public static class Engine
	{
		internal const float FixedStep = 0.02f;
		internal static readonly List<GameObject> objects = new List<GameObject>();
		internal static readonly List<Object> doomed = new List<Object>();
		internal static readonly Stopwatch clock = Stopwatch.StartNew();
		internal static double time, fixedTime;
		internal static float deltaTime;
		internal static int frameCount;
		internal static bool inFixed, mouseUp;
		internal static Vector3 mousePosition;

		static readonly Dictionary<int, Action> scenes = new Dictionary<int, Action>();
		static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
		static readonly List<Routine> routines = new List<Routine>();
		static readonly Queue<Action> posted = new Queue<Action>();
		static readonly Queue<Vector2> taps = new Queue<Vector2>();
		static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();
		internal static bool releaseNext;
		static bool quit;
		static int pendingLevel = -1;
		static AsyncOperation pendingOp;

		public static void RegisterScene(int index, Action build) { scenes[index] = build; }

		public static void Reset()
		{
			foreach (GameObject go in objects) Kill(go);
			objects.Clear();
			routines.Clear();
			doomed.Clear();
			touching.Clear();
			lock (posted) {
				posted.Clear();
				taps.Clear();
			}
			mouseUp = releaseNext = quit = inFixed = false;
			LoadLevel(-1, null);
			time = fixedTime = deltaTime = 0;
			frameCount = 0;
		}

		public static void Start(int scene) { Load(scene, false); }

		public static void Post(Action a) { lock (posted) posted.Enqueue(a); }

		public static void Tap(float x, float y) { lock (posted) taps.Enqueue(new Vector2(x, y)); }

		public static void Pause(bool paused) { Broadcast("OnApplicationPause", false, paused); }

		internal static void Quit()
		{
			Broadcast("OnApplicationQuit", false);
			quit = true;
		}

		// Real time at about 60 frames a second until Application.Quit().
		public static void Run()
		{
			quit = false;
			double last = clock.Elapsed.TotalSeconds;
			while (!quit) {
				double now = clock.Elapsed.TotalSeconds;
				Step((float)Math.Min(now - last, 1 / 3.0));
				last = now;
				double left = 1 / 60.0 - (clock.Elapsed.TotalSeconds - now);
				if (left > 0) Thread.Sleep(TimeSpan.FromSeconds(left));
			}
		}

		public static void Step(float seconds)
		{
			frameCount++;
			deltaTime = seconds;
			time += seconds;
			Action[] actions;
			lock (posted) {
				actions = posted.ToArray();
				posted.Clear();
				mouseUp = releaseNext;
				releaseNext = !mouseUp && taps.Count > 0;
				if (releaseNext) {
					Vector2 tap = taps.Dequeue();
					mousePosition = new Vector3(tap.x * Screen.width, tap.y * Screen.height, 0);
				}
			}
			foreach (Action a in actions) {
				try { a(); } catch (Exception e) { Debug.LogError(e); }
			}
			RunStarts();
			while (fixedTime + FixedStep <= time + 1e-6) {
				fixedTime += FixedStep;
				inFixed = true;
				Broadcast("FixedUpdate", true);
				Triggers();
				inFixed = false;
			}
			RunStarts();
			Broadcast("Update", true);
			foreach (Routine r in routines.ToArray()) {
				if (r.owner.destroyed || !r.owner.gameObject.activeInHierarchy) r.done = true;
				else if (!r.done && r.frame != frameCount && time >= r.until) r.Advance();
			}
			routines.RemoveAll(r => r.done);
			Broadcast("LateUpdate", true);
			EndOfFrame();
		}

		static void EndOfFrame()
		{
			Object[] due = doomed.ToArray();
			doomed.Clear();
			foreach (Object o in due) DestroyNow(o);
			if (pendingLevel < 0) return;
			int level = pendingLevel;
			AsyncOperation op = pendingOp;
			// Like Unity's, an async load takes frames: its progress rises to 0.9 before the scene switches.
			if (op != null && op.progress < 0.9f) {
				op.progress = Math.Min(op.progress + 0.3f, 0.9f);
				return;
			}
			LoadLevel(-1, null);
			Load(level, true);
			if (op != null) op.progress = 1;
		}

		internal static void LoadLevel(int level, AsyncOperation op)
		{
			pendingLevel = level;
			pendingOp = op;
		}

		// Destroys everything not under a DontDestroyOnLoad root, builds the scene, tells the survivors.
		static void Load(int level, bool notify)
		{
			List<GameObject> survivors = new List<GameObject>();
			foreach (GameObject go in objects.ToArray()) {
				if (go.transform.parent != null) continue;
				if (go.dontDestroy) survivors.Add(go);
				else Kill(go);
			}
			objects.RemoveAll(g => g.destroyed);
			Action build;
			if (scenes.TryGetValue(level, out build)) {
				try { build(); } catch (Exception e) { Debug.LogError(e); }
			} else {
				Debug.LogError("Level " + level + " is not registered");
			}
			if (!notify) return;
			List<MonoBehaviour> told = new List<MonoBehaviour>();
			foreach (GameObject root in survivors) Tree(root, told);
			foreach (MonoBehaviour b in told) if (Alive(b)) Send(b, "OnLevelWasLoaded", level);
		}

		static void Tree(GameObject go, List<MonoBehaviour> into)
		{
			into.AddRange(go.GetComponents<MonoBehaviour>());
			foreach (Transform child in go.transform.children) Tree(child.gameObject, into);
		}

		internal static void DestroyNow(Object o)
		{
			if (o.destroyed) return;
			if (o is GameObject go) {
				go.transform.parent?.children.Remove(go.transform);
				Kill(go);
				objects.RemoveAll(g => g.destroyed);
			} else if (o is Transform) {
				Debug.LogError("Can't destroy Transform component of '" + o.name + "'.");
			} else if (o is Component c) {
				c.gameObject.components.Remove(c);
				Finish(c);
			} else {
				o.destroyed = true;
			}
		}

		static void Kill(GameObject go)
		{
			foreach (Transform child in go.transform.children) Kill(child.gameObject);
			go.destroyed = true;
			foreach (Component c in go.components) Finish(c);
		}

		// OnDestroy to a woken MonoBehaviour as it goes.
		static void Finish(Component c)
		{
			if (c is MonoBehaviour b && b.awoken && !b.destroyed) Send(b, "OnDestroy");
			c.destroyed = true;
		}

		static bool Alive(MonoBehaviour b) => !b.destroyed && b.enabled && b.gameObject.activeInHierarchy && !Doomed(b);

		// Waiting to be destroyed, itself or an object above it: Unity sends it nothing more.
		static bool Doomed(MonoBehaviour b)
		{
			if (doomed.Count == 0) return false;
			if (doomed.Contains(b)) return true;
			for (Transform t = b.transform; t != null; t = t.parent) if (doomed.Contains(t.gameObject)) return true;
			return false;
		}

		// Enabled MonoBehaviours of active objects.
		static List<MonoBehaviour> Live()
		{
			List<MonoBehaviour> live = new List<MonoBehaviour>();
			foreach (GameObject go in objects.ToArray()) {
				if (!go.activeInHierarchy) continue;
				foreach (Component c in go.components) if (c is MonoBehaviour b && b.enabled) live.Add(b);
			}
			return live;
		}

		static void Broadcast(string message, bool startedOnly, params object[] args)
		{
			foreach (MonoBehaviour b in Live()) {
				if ((b.started || !startedOnly) && Alive(b)) Send(b, message, args);
			}
		}

		static void RunStarts()
		{
			foreach (MonoBehaviour b in Live()) {
				if (b.started || !b.awoken || !Alive(b)) continue;
				b.started = true;
				if (Send(b, "Start") is IEnumerator e) b.StartCoroutine(e);
			}
		}

		internal static void Awaken(MonoBehaviour b)
		{
			b.awoken = true;
			Send(b, "Awake");
		}

		internal static void Wake(GameObject go)
		{
			if (!go.activeInHierarchy) return;
			foreach (Component c in go.components.ToArray()) {
				if (c is MonoBehaviour b && !b.awoken && !b.destroyed) Awaken(b);
			}
			foreach (Transform child in go.transform.children.ToArray()) Wake(child.gameObject);
		}

		// Finds a message by name at any access level, base classes included; errors are logged like Unity's.
		internal static object Send(MonoBehaviour b, string name, params object[] args)
		{
			(Type, string) key = (b.GetType(), name);
			MethodInfo method;
			if (!messages.TryGetValue(key, out method)) {
				for (Type t = b.GetType(); method == null && t != typeof(MonoBehaviour); t = t.BaseType) {
					foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
						if (m.Name == name && m.GetParameters().Length == args.Length) method = m;
					}
				}
				messages[key] = method;
			}
			if (method == null) return null;
			try {
				return method.Invoke(b, args);
			} catch (Exception e) {
				Debug.LogError(e is TargetInvocationException ? e.InnerException : e);
				return null;
			}
		}

		static void Triggers()
		{
			List<Collider> all = Physics.Active(-1);
			HashSet<(Collider, Collider)> now = new HashSet<(Collider, Collider)>();
			for (int i = 0; i < all.Count; i++) {
				for (int j = i + 1; j < all.Count; j++) {
					Collider a = all[i], b = all[j];
					// Any overlapping pair with at least one trigger is reported here, whereas
					// Unity also needs a Rigidbody on one of the two colliders before it sends
					// trigger messages.
					if (!a.isTrigger && !b.isTrigger || Under(a.transform, b.transform) || Under(b.transform, a.transform) || !a.Overlaps(b)) continue;
					now.Add((a, b));
					Notify(a, b, touching.Contains((a, b)) ? "OnTriggerStay" : "OnTriggerEnter");
				}
			}
			foreach ((Collider, Collider) pair in touching) {
				if (!now.Contains(pair) && Physics.Usable(pair.Item1) && Physics.Usable(pair.Item2)) Notify(pair.Item1, pair.Item2, "OnTriggerExit");
			}
			touching = now;
		}

		// A collider and one on an ancestor count as one body (like a compound collider): they do not trigger each other.
		static bool Under(Transform t, Transform ancestor)
		{
			for (; t != null; t = t.parent) if (t == ancestor) return true;
			return false;
		}

		static void Notify(Collider a, Collider b, string message)
		{
			foreach (MonoBehaviour m in a.gameObject.GetComponents<MonoBehaviour>()) if (Alive(m)) Send(m, message, b);
			foreach (MonoBehaviour m in b.gameObject.GetComponents<MonoBehaviour>()) if (Alive(m)) Send(m, message, a);
		}

		internal static void StartRoutine(MonoBehaviour owner, IEnumerator e)
		{
			Routine r = new Routine { owner = owner, e = e };
			routines.Add(r);
			r.Advance();
		}

		// yield return null (or any other value) waits a frame, WaitForSeconds game time.
		sealed class Routine
		{
			internal MonoBehaviour owner;
			internal IEnumerator e;
			internal bool done;
			internal int frame;
			internal double until;

			internal void Advance()
			{
				frame = frameCount;
				try {
					done = !e.MoveNext();
				} catch (Exception ex) {
					Debug.LogError(ex);
					done = true;
				}
				// Only WaitForSeconds delays a routine here; any other yielded value, an
				// AsyncOperation included, resumes it the next frame. Unity instead waits for a
				// yielded AsyncOperation to complete and for a yielded coroutine to finish.
				until = !done && e.Current is WaitForSeconds w ? time + w.seconds : 0;
			}
		}

		// Instantiate: clones the hierarchy, copies what Unity serializes, remaps references into the original to the clones.
		internal static Object Clone(Object original, Vector3 position, Quaternion rotation)
		{
			GameObject src = original as GameObject ?? ((Component)original).gameObject;
			Dictionary<Object, Object> map = new Dictionary<Object, Object>();
			GameObject copy = CopyTree(src, null, map);
			foreach (KeyValuePair<Object, Object> pair in map) {
				if (pair.Key is Component c && !(c is Transform)) CopyFields(c, (Component)pair.Value, map);
			}
			foreach (KeyValuePair<Object, Object> pair in map) {
				if (pair.Key is GameObject g) ((GameObject)pair.Value).active = g.active;
			}
			copy.name = src.name + "(Clone)";
			copy.transform.position = position;
			copy.transform.rotation = rotation;
			// The clone is always made active here. Unity's Instantiate keeps the original's
			// active state, so an inactive original gives an inactive clone.
			copy.active = true;
			Wake(copy);
			return map[original];
		}

		static GameObject CopyTree(GameObject src, Transform parent, Dictionary<Object, Object> map)
		{
			GameObject go = new GameObject(src.name) { tag = src.tag, layer = src.layer, isStatic = src.isStatic, active = false };
			go.transform.Attach(parent);
			go.transform.localPosition = src.transform.localPosition;
			go.transform.localRotation = src.transform.localRotation;
			go.transform.localScale = src.transform.localScale;
			map[src] = go;
			map[src.transform] = go.transform;
			foreach (Component c in src.components) if (!(c is Transform)) map[c] = go.AddComponent(c.GetType());
			foreach (Transform child in src.transform.children) CopyTree(child.gameObject, go.transform, map);
			return go;
		}

		static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
		{
			for (Type t = src.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType) {
				bool engine = t.Assembly == typeof(Engine).Assembly;
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
					if (f.IsDefined(typeof(NonSerializedAttribute)) || f.IsInitOnly) continue;
					// Game-script fields are copied only when they are public and of a type
					// Serialized accepts. Unity's Instantiate also copies private fields marked
					// SerializeField and fields of Serializable classes, which the clone here
					// keeps as its new component has them.
					if (!engine && (!f.IsPublic || !Serialized(f.FieldType))) continue;
					f.SetValue(dst, Remap(f.GetValue(src), map));
				}
			}
			if (src is Behaviour b) ((Behaviour)dst).enabled = b.enabled;
		}

		static bool Serialized(Type t)
		{
			if (t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
			if (t.IsArray) return Serialized(t.GetElementType());
			return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && Serialized(t.GetGenericArguments()[0]);
		}

		static object Remap(object v, Dictionary<Object, Object> map)
		{
			Object mapped;
			if (v is Object o) return map.TryGetValue(o, out mapped) ? mapped : o;
			if (v is Array a) {
				Array copy = (Array)a.Clone();
				for (int i = 0; i < a.Length; i++) copy.SetValue(Remap(a.GetValue(i), map), i);
				return copy;
			}
			if (v is IList list && v.GetType().IsGenericType) {
				IList copy = (IList)Activator.CreateInstance(v.GetType());
				foreach (object item in list) copy.Add(Remap(item, map));
				return copy;
			}
			if (v != null && !(v is string) && v.GetType().IsClass && !(v is Delegate)) {
				return typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(v, null);
			}
			return v;
		}
	}

	public sealed class WaitForSeconds
	{
		internal readonly float seconds;
		public WaitForSeconds(float seconds) { this.seconds = seconds; }
	}

	public sealed class AsyncOperation
	{
		public float progress { get; internal set; }
	}

	public static class Time
	{
		public static float time => (float)(Engine.inFixed ? Engine.fixedTime : Engine.time);
		public static float deltaTime => Engine.inFixed ? Engine.FixedStep : Engine.deltaTime;
		/// <summary>
		/// Fixed at 0.02 seconds and read-only here, whereas Unity's Time.fixedDeltaTime can be
		/// set.
		/// </summary>
		public static float fixedDeltaTime => Engine.FixedStep;
		public static float realtimeSinceStartup => (float)Engine.clock.Elapsed.TotalSeconds;
		public static int frameCount => Engine.frameCount;
	}

	public static class Input
	{
		public static Vector3 mousePosition => Engine.mousePosition;
		/// <summary>
		/// Only button 0 is ever down here, and only from taps queued with Engine.Tap. The button
		/// is down in the frame Step takes a tap and up in the next, with mousePosition held at the
		/// tap; Unity reads the real device for every button.
		/// </summary>
		public static bool GetMouseButtonDown(int button) => button == 0 && Engine.releaseNext;
		public static bool GetMouseButtonUp(int button) => button == 0 && Engine.mouseUp;
	}

	public static class Screen
	{
		/// <summary>
		/// Always 1024 by 768 here, whereas Unity reports the real screen or window size.
		/// </summary>
		public static int width => 1024;
		public static int height => 768;
	}

	public enum NetworkReachability { ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }

	public static class Application
	{
		// CANDYCAVE_DATA, or ~/.candycave; created when missing.
		public static string persistentDataPath {
			get {
				string path = Environment.GetEnvironmentVariable("CANDYCAVE_DATA");
				if (string.IsNullOrEmpty(path)) path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".candycave");
				Directory.CreateDirectory(path);
				return path;
			}
		}
		/// <summary>
		/// Always reachable over the local network here, and the enum has no NotReachable; Unity
		/// reports the device's actual connection.
		/// </summary>
		public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;
		public static void LoadLevel(int index) { Engine.LoadLevel(index, null); }
		public static AsyncOperation LoadLevelAsync(int index)
		{
			AsyncOperation op = new AsyncOperation();
			Engine.LoadLevel(index, op);
			return op;
		}
		public static void Quit() { Engine.Quit(); }
	}

	public static class Debug
	{
		public static void Log(object message) { Console.WriteLine(message ?? "Null"); }
		public static void LogError(object message) { Console.WriteLine("Error: " + (message ?? "Null")); }
	}
}
