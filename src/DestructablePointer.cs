/*
 * Shows a ground marker built from a list of segment objects, placed on the world surface, tinted
 * dark orange and pulsed one segment at a time by a coroutine. Show and Hide toggle segment
 * renderers and the scaler animation, and the isHidden and playing flags keep only one pulsing
 * loop running.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Collections;

public class DestructablePointer : MonoBehaviour
{
	public List<GameObject> segments;
	public GameObject scaler;
	private bool isHidden;
	private bool playing;

	// Use this for initialization
	void Start ()
	{
		this.SetSegmentsColor((Color32)PopUp.darkOrange);
		this.StartCoroutine(this.AnimateSegments());
		this.scaler.animation.Play();
	}
	
	// Update is called once per frame
	void Update ()
	{
		
	}

	public void Place(Vector3 position)
	{
		// Position it
		this.transform.position = position;

		// Rotate it to the world ground plane
		RaycastHit info = CandyCave.world.GetInfoAtPoint (this.transform.position);
		// With no ground hit the marker stays at the given position and keeps its old rotation;
		// with a hit it faces along the surface normal, lifted 0.05 above the hit point.
		if (info.collider != null) {
			this.transform.rotation = Quaternion.LookRotation (info.normal * 100.0f);
			this.transform.position = new Vector3 (this.transform.position.x, info.point.y + 0.05f, this.transform.position.z);
		}
	}

	public void Show()
	{
		this.isHidden = false;
		foreach (GameObject obj in segments) {
			obj.renderer.enabled = true;
		}
		this.scaler.animation.Play ();

		// If the earlier loop is still running, it simply resumes because isHidden is false again,
		// so no second coroutine is started.
		if (!playing) {
			this.StartCoroutine (this.AnimateSegments ());
		}
	}

	public void Hide()
	{
		this.isHidden = true;
		foreach (GameObject obj in segments) {
			obj.renderer.enabled = false;
		}
		this.scaler.animation.Stop ();
	}

	public void SetSegmentsColor(Color32 color)
	{
		foreach (GameObject obj in this.segments) {
			Mesh mesh = obj.GetComponentInChildren<MeshFilter>().mesh;
			// Every vertex gets the same colour, so the whole segment is tinted uniformly.
			Color32[] colors = new Color32[mesh.vertices.Length];
			
			for(int i = 0; i < colors.Length; i++)
			{
				colors[i] = color;
			}
			
			mesh.colors32 = colors;
		}
	}

	public IEnumerator AnimateSegments()
	{
		// Hide ends the loop: the inner check stops mid-pass, and playing is cleared so Show can
		// restart it.
		while (this.gameObject != null && !this.isHidden) {
			this.playing = true;
			int s = 1;
			foreach (GameObject segment in this.segments) {
				if(this.isHidden){
					break;
				}

				// Since s starts at 1, value clamps to 1, giving a scale of 0.9 on each axis, plus
				// 0.0001 on z.
				float value    = Mathf.Clamp01(1 + s);
				float scale    = Mathf.Lerp (0.7f, 0.9f, value);
				segment.transform.localScale = new Vector3(scale, scale, scale + 0.0001f);
				
				segment.animation.Play();

				yield return new WaitForSeconds(0.3f);
				s++;
			}
		}

		this.playing = false;
	}
}
