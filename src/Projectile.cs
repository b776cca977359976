/*
 * Flies an object on an arc between two points and hits once. Launch sets the path and damage, and
 * FixedUpdate moves the object and destroys it on arrival. OnTriggerEnter acts only when
 * CandyCave.IsAuthority() is true, and damages a Player or an Enemy according to hurtsEnemies.
 */
using UnityEngine;

public class Projectile : MonoBehaviour {
	const float speed = 8.0F;

	Vector3 from;
	Vector3 to;
	float arc;
	float attack;
	bool hurtsEnemies;
	bool spent = false;
	float t = 0;

	public void Launch(Vector3 from, Vector3 to, float arc, float attack, bool hurtsEnemies) {
		this.from = from;
		this.to = to;
		this.arc = arc;
		this.attack = attack;
		this.hurtsEnemies = hurtsEnemies;
	}

	void FixedUpdate() {
		float distance = Vector3.Distance(this.from, this.to);
		// Over 4 units, each 0.02 s step adds 8 * 0.02 / 4 = 0.04 to t, so the flight takes 25
		// steps. A zero-length path, including one never Launched, ends at once.
		this.t = distance > 0 ? Mathf.Clamp01(this.t + speed * Time.fixedDeltaTime / distance) : 1;
		this.transform.position = Vector3.Lerp(this.from, this.to, this.t) + Vector3.up * (this.arc * 4 * this.t * (1 - this.t));
		if (this.t >= 1) {
			Destroy(this.gameObject);
		}
	}

	void OnTriggerEnter(Collider c) {
		GameObject other = c.gameObject;
		if (this.spent || !CandyCave.IsAuthority()) {
			return;
		}
		if (!this.hurtsEnemies && other.CompareTag("Player")) {
			other.GetComponent<Player>().DeliverDamage(this.attack, this.from);
		} else if (this.hurtsEnemies && other.CompareTag("Enemy")) {
			other.GetComponent<Enemy>().TakeDamage(this.attack);
		} else {
			return;
		}
		this.spent = true;
		Destroy(this.gameObject);
	}
}
