using UnityEngine;
using System.Collections.Generic;

public class CombineChildren : MonoBehaviour
{
	private List<GameObject> children;
	private List<CombineInstance> combineInstances;
	
	void Start ()
	{
		// Initialize collections
		this.children = new List<GameObject> ();
		this.combineInstances = new List<CombineInstance> ();

		// Iterate through children and build combined instances
		foreach (Transform child in transform) {
			this.AddMesh (child);

			// Add child to removal list
			this.children.Add (child.gameObject);
		}

		// Create mesh and add it to parent object.
		MeshFilter meshFilter = gameObject.AddComponent<MeshFilter> ();
		meshFilter.mesh = new Mesh ();
		meshFilter.mesh.CombineMeshes (combineInstances.ToArray ());

		// Mark static from now on
		StaticBatchingUtility.Combine (this.children.ToArray (), this.gameObject);

		// Cleanup
		this.combineInstances.Clear ();
		this.children.Clear ();
	}
	
	private void AddMesh (Transform transform)
	{
		MeshFilter mf = transform.GetComponent<MeshFilter> ();
		if (mf != null) {
			CombineInstance combineInstance = new CombineInstance ();
			combineInstance.mesh = mf.mesh;
			// World-space matrices are used, and children without a MeshFilter are skipped.
			combineInstance.transform = transform.localToWorldMatrix;
			this.combineInstances.Add (combineInstance);
		}
	}
}
