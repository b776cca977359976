/*
 * Destroys its GameObject when a countdown of 1 second, or whatever SetTime sets, runs out.
 */
using UnityEngine;

public class SelfDestruct : MonoBehaviour {
	float time = 1.0F;

	public void SetTime(float seconds) {
		this.time = seconds;
	}

	void Update() {
		this.time -= Time.deltaTime;
		if (this.time <= 0) {
			Destroy(this.gameObject);
		}
	}
}
