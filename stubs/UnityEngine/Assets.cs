// Stands in for Unity 4's asset-side classes without art or sound: Animation (placeholder clips with a length),
// audio (printed), Resources (JSON text beside the program), Mesh and renderers (data only), legacy Network.player.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
	public enum WrapMode { Default, Once, Loop }

	public enum TextAnchor { MiddleLeft, MiddleCenter, LowerLeft }

	public sealed class AnimationCurve
	{
		internal float lastKeyTime;

		public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
		{
			// Only the later key time is kept, for the clip's length. Unity's curve holds both
			// keys with their values.
			return new AnimationCurve { lastKeyTime = Math.Max(timeStart, timeEnd) };
		}
	}

	public sealed class AnimationClip : Object
	{
		// As in Unity, read-only: a clip is as long as the last key of its curves.
		public float length { get; private set; }
		public WrapMode wrapMode;

		// No poses are kept; a curve only lengthens the clip.
		public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
		{
			length = Math.Max(length, curve.lastKeyTime);
		}
	}

	public sealed class AnimationState
	{
		public string name;
		public AnimationClip clip;
		public WrapMode wrapMode;
		public float length => clip.length;
	}

	public sealed class Animation : Behaviour
	{
		public AnimationClip clip;
		List<AnimationState> states = new List<AnimationState>();
		WrapMode mode;
		[NonSerialized] AnimationState playing;
		[NonSerialized] float startedAt;

		// Like Unity, setting it sets every state's wrap mode.
		public WrapMode wrapMode {
			get { return mode; }
			set {
				mode = value;
				foreach (AnimationState s in states) s.wrapMode = value;
			}
		}

		public AnimationState this[string name] => states.Find(s => s.name == name);

		public void AddClip(AnimationClip clip, string name)
		{
			if (clip == null) throw new ArgumentNullException("clip");
			states.RemoveAll(s => s.name == name);
			states.Add(new AnimationState { name = name, clip = clip, wrapMode = clip.wrapMode != WrapMode.Default ? clip.wrapMode : mode });
		}

		public bool Play()
		{
			if (clip == null) return false;
			if (!states.Exists(s => s.clip == clip)) AddClip(clip, clip.name);
			return Play(states.Find(s => s.clip == clip).name);
		}

		public bool Play(string name)
		{
			AnimationState state = this[name];
			if (state == null) return false;
			playing = state;
			startedAt = Time.time;
			return true;
		}

		// There are no poses to blend: the fade plays the state at once.
		public void CrossFade(string name, float fadeLength) { Play(name); }

		public void Stop() { playing = null; }

		// Loop plays on; any other mode ends after the clip's length.
		public bool isPlaying => playing != null && (playing.wrapMode == WrapMode.Loop || Time.time - startedAt < playing.length);
	}

	public sealed class AudioClip : Object { }

	public sealed class AudioSource : Behaviour
	{
		public AudioClip clip;
		public bool loop;
		public float volume = 1;
		[NonSerialized] bool playing;

		// No sound device: playing prints the clip's name.
		public static void PlayClipAtPoint(AudioClip clip, Vector3 position) { Debug.Log("audio: " + clip.name); }

		public void Play()
		{
			playing = true;
			Debug.Log("audio: " + clip.name);
		}

		public void Stop() { playing = false; }

		// There is no clip data to end, so a source plays until it is stopped.
		public bool isPlaying => playing;
	}

	public sealed class TextAsset : Object
	{
		public string text { get; internal set; }
	}

	public static class Resources
	{
		// <program folder>/Resources/<path>.json as a TextAsset, or null.
		public static Object Load(string path)
		{
			string file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ".json");
			return File.Exists(file) ? new TextAsset { name = Path.GetFileName(path), text = File.ReadAllText(file) } : null;
		}

		// The sounds are missing art: a clip is a blank placeholder of that name; anything else is Load(path).
		public static Object Load(string path, Type systemTypeInstance)
		{
			// Unity returns only an asset of the asked type. Here any type but AudioClip gets the
			// JSON TextAsset, or null.
			return systemTypeInstance == typeof(AudioClip) ? new AudioClip { name = Path.GetFileName(path) } : Load(path);
		}
	}

	public sealed class Mesh : Object
	{
		public Vector3[] vertices = new Vector3[0];
		public Color32[] colors32 = new Color32[0];

		internal Mesh Copy() { return new Mesh { name = name, vertices = (Vector3[])vertices.Clone(), colors32 = (Color32[])colors32.Clone() }; }

		// Joins the meshes, each moved by its instance's matrix; vertices without a colour get white.
		public void CombineMeshes(CombineInstance[] combine)
		{
			List<Vector3> v = new List<Vector3>();
			List<Color32> c = new List<Color32>();
			foreach (CombineInstance ci in combine) {
				if (ci.mesh == null) continue;
				for (int i = 0; i < ci.mesh.vertices.Length; i++) {
					v.Add(ci.transform.MultiplyPoint(ci.mesh.vertices[i]));
					c.Add(i < ci.mesh.colors32.Length ? ci.mesh.colors32[i] : new Color32(255, 255, 255, 255));
				}
			}
			vertices = v.ToArray();
			colors32 = c.ToArray();
		}
	}

	public struct CombineInstance
	{
		public Mesh mesh;
		public Matrix4x4 transform;
	}

	public sealed class MeshFilter : Component
	{
		public Mesh sharedMesh;
		[NonSerialized] bool own;

		// Like Unity: the first read gives this filter its own copy of a shared mesh (or a new one).
		public Mesh mesh {
			get {
				if (sharedMesh == null) sharedMesh = new Mesh();
				else if (!own) sharedMesh = sharedMesh.Copy();
				own = true;
				return sharedMesh;
			}
			set {
				sharedMesh = value;
				own = true;
			}
		}
	}

	public class Renderer : Component
	{
		public bool enabled = true;
	}

	public sealed class MeshRenderer : Renderer { }

	public static class StaticBatchingUtility
	{
		// Nothing is drawn, so batching is only the static mark on each object.
		public static void Combine(GameObject[] gos, GameObject staticBatchRoot)
		{
			foreach (GameObject go in gos) go.isStatic = true;
		}
	}

	public struct NetworkPlayer
	{
		// CANDYCAVE_IP, or 127.0.0.1.
		public string ipAddress {
			get {
				string ip = Environment.GetEnvironmentVariable("CANDYCAVE_IP");
				// Unity reports the device's own address. Here it comes from the environment.
				return string.IsNullOrEmpty(ip) ? "127.0.0.1" : ip;
			}
		}
	}

	public static class Network
	{
		public static NetworkPlayer player => new NetworkPlayer();
	}
}
