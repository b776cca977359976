/*
 * Holds a player's network ID, health and a short knockback slide. JumpTo places the player at
 * once, and while a knockback runs, Update moves the player toward the destination. Damage floors
 * health at 0 and reports the local player's death to Garden.
 */
using UnityEngine;
using System.Collections.Generic;

public class Player : MonoBehaviour {
	public int networkID;
	public PlayerBody body;
	public float health = 10;
	public float maxHealth = 10;

	// Where the player is heading (a knockback); its own position when idle.
	Vector3 destination;
	bool moving = false;

	const float knockbackSpeed = 8.0f;

	public void Init(int networkID, Dictionary<string, object> presence) {
		this.networkID = networkID;
		JumpTo(new Vector3((float) presence["x"], (float) presence["y"], (float) presence["z"]));

		// The body is decoded only when there is a body and the presence carries "b".
		if (body != null && presence.ContainsKey("b")) {
			body.Decode((Dictionary<string, object>) presence["b"]);
		}
	}

	public Vector3 GetPosition() {
		return transform.position;
	}

	public Vector3 GetDestination() {
		return moving ? destination : transform.position;
	}

	public void JumpTo(Vector3 position) {
		transform.position = position;
		destination = position;
		// A jump cancels any knockback in progress.
		moving = false;
	}

	public bool IsDead() {
		return health <= 0;
	}

	public void DeliverDamage(float amount, Vector3 sourcePos, bool knockback = false) {
		// Dead players ignore damage, so a death is reported once.
		if (IsDead()) {
			return;
		}

		// With health 3, damage of 5 leaves 0.
		health = Mathf.Max(health - amount, 0);

		if (knockback) {
			Vector3 away = transform.position - sourcePos;
			away.y = 0;
			// One unit away on the ground plane; a source at the same x and z gives a zero
			// direction, so the target is the player's own spot.
			Vector3 to = transform.position + away.normalized;

			// Only pushed onto ground.
			World world = CandyCave.world;
			if (world != null) {
				RaycastHit ground = world.GetInfoAtPoint(to);
				if (ground.collider != null) {
					destination = new Vector3(to.x, ground.point.y, to.z);
					moving = true;
				}
			}
		}

		if (IsDead() && this == CandyCave.mainPlayer) {
			Garden.instance.OnDeath(gameObject);
		}
	}

	public void GainHealth(float amount) {
		if (!IsDead()) {
			// With health 8 and a maximum of 10, gaining 5 gives 10; the dead gain nothing.
			health = Mathf.Min(health + amount, maxHealth);
		}
	}

	public void Revive() {
		// Unlike GainHealth, this works on a dead player.
		health = maxHealth;
	}

	void Update() {
		if (moving) {
			// At 8 units per second, a one-unit knockback takes 0.125 s.
			transform.position = Vector3.MoveTowards(transform.position, destination, knockbackSpeed * Time.deltaTime);
			// MoveTowards lands exactly on the destination, so the slide ends there.
			moving = transform.position != destination;
		}
	}
}
