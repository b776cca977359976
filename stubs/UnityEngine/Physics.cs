// Stands in for Unity 4's physics queries: box and sphere colliders, axis-aligned in world space from the
// transform's position and lossyScale (rotation ignored), raycasts and sphere overlaps. Triggers: Engine.
using System.Collections.Generic;

namespace UnityEngine
{
	public abstract class Collider : Component
	{
		public bool enabled = true;
		public bool isTrigger;

		internal abstract Vector3 Closest(Vector3 p);
		// Distance along the normalized direction d to the surface (0 when o is inside) and the surface normal there.
		internal abstract bool Ray(Vector3 o, Vector3 d, out float distance, out Vector3 normal);

		internal bool Overlaps(Collider other)
		{
			if (other is SphereCollider s) return (Closest(s.Center) - s.Center).sqrMagnitude <= s.Radius * s.Radius;
			if (this is SphereCollider) return other.Overlaps(this);
			BoxCollider a = (BoxCollider)this, b = (BoxCollider)other;
			Vector3 d = a.Center - b.Center, h = a.Half + b.Half;
			return Mathf.Abs(d.x) <= h.x && Mathf.Abs(d.y) <= h.y && Mathf.Abs(d.z) <= h.z;
		}
	}

	public sealed class BoxCollider : Collider
	{
		public Vector3 center;
		public Vector3 size = Vector3.one;

		internal Vector3 Center => transform.position + Vector3.Scale(transform.lossyScale, center);
		internal Vector3 Half {
			get {
				Vector3 s = Vector3.Scale(transform.lossyScale, size) / 2;
				return new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
			}
		}

		internal override Vector3 Closest(Vector3 p)
		{
			Vector3 c = Center, h = Half;
			for (int i = 0; i < 3; i++) p[i] = Mathf.Clamp(p[i], c[i] - h[i], c[i] + h[i]);
			return p;
		}

		internal override bool Ray(Vector3 o, Vector3 d, out float distance, out Vector3 normal)
		{
			Vector3 c = Center, h = Half;
			float near = 0, far = float.MaxValue;
			normal = -d;
			distance = 0;
			for (int i = 0; i < 3; i++) {
				float lo = c[i] - h[i], hi = c[i] + h[i];
				if (Mathf.Abs(d[i]) < 1e-8f) {
					if (o[i] < lo || o[i] > hi) return false;
					continue;
				}
				float t1 = (lo - o[i]) / d[i], t2 = (hi - o[i]) / d[i], side = -1;
				if (t1 > t2) {
					float swap = t1;
					t1 = t2;
					t2 = swap;
					side = 1;
				}
				if (t1 > near) {
					near = t1;
					normal = Vector3.zero;
					normal[i] = side;
				}
				far = Mathf.Min(far, t2);
				if (near > far) return false;
			}
			distance = near;
			return true;
		}
	}

	public sealed class SphereCollider : Collider
	{
		public float radius = 0.5f;

		internal Vector3 Center => transform.position;
		internal float Radius {
			get {
				Vector3 s = transform.lossyScale;
				return radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
			}
		}

		internal override Vector3 Closest(Vector3 p)
		{
			Vector3 d = p - Center;
			float m = d.magnitude;
			return m <= Radius ? p : Center + d / m * Radius;
		}

		internal override bool Ray(Vector3 o, Vector3 d, out float distance, out Vector3 normal)
		{
			Vector3 m = o - Center;
			float b = Vector3.Dot(m, d), c = m.sqrMagnitude - Radius * Radius, disc = b * b - c;
			distance = 0;
			normal = -d;
			if (c > 0 && b > 0 || disc < 0) return false;
			distance = Mathf.Max(0, -b - Mathf.Sqrt(disc));
			if (distance > 0) normal = (o + d * distance - Center).normalized;
			return true;
		}
	}

	public struct RaycastHit
	{
		public Collider collider;
		public Vector3 point, normal;
		public float distance;
	}

	public struct LayerMask
	{
		public int value;
		public static implicit operator int(LayerMask m) => m.value;
		public static implicit operator LayerMask(int v) { return new LayerMask { value = v }; }
	}

	public static class Physics
	{
		internal static bool Usable(Collider c) => !c.destroyed && c.enabled && c.gameObject.activeInHierarchy;

		// Enabled colliders of active objects on the layers in mask.
		internal static List<Collider> Active(int mask)
		{
			List<Collider> found = new List<Collider>();
			foreach (GameObject go in Engine.objects) {
				if (!go.activeInHierarchy || (mask & 1 << go.layer) == 0) continue;
				foreach (Component c in go.components) if (c is Collider col && col.enabled) found.Add(col);
			}
			return found;
		}

		public static bool Raycast(Vector3 origin, Vector3 direction, float distance, int layerMask)
		{
			RaycastHit hit;
			return Raycast(origin, direction, out hit, distance, layerMask);
		}

		// The nearest hit within distance.
		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float distance, int layerMask)
		{
			hit = new RaycastHit();
			Vector3 d = direction.normalized;
			if (d == Vector3.zero) return false;
			foreach (Collider c in Active(layerMask)) {
				float t;
				Vector3 n;
				// A ray that starts inside a collider hits it here at distance 0, whereas Unity
				// reports no hit for a collider that contains the ray origin.
				if (c.Ray(origin, d, out t, out n) && t <= distance && (hit.collider == null || t < hit.distance)) {
					hit = new RaycastHit { collider = c, point = origin + d * t, normal = n, distance = t };
				}
			}
			return hit.collider != null;
		}

		public static Collider[] OverlapSphere(Vector3 position, float radius)
		{
			// Tests the exact closest point on each collider, whereas Unity 4 compares the sphere
			// only with each collider's bounding volume, so Unity can report colliders that this
			// stub leaves out.
			return Active(-1).FindAll(c => (c.Closest(position) - position).sqrMagnitude <= radius * radius).ToArray();
		}
	}
}
