/*
 * A block that moves one unit along the axis pointing most away from the pusher and lands at the
 * ground height found there; its data carry only its position, as type 13.
 */
using UnityEngine;
using System.Collections.Generic;

// A block that players push one unit at a time over the ground.
public class Block : LevelActor {
	public void Push(Vector3 fromPosition) {
		Vector3 away = transform.position - fromPosition;
		// The larger of the x and z distances picks the axis, and ties go to x: pushed from
		// (0,0,0), a block at (2,0,1) steps to (3,0,1).
		Vector3 step = Mathf.Abs(away.x) >= Mathf.Abs(away.z) ? new Vector3(Mathf.Sign(away.x), 0, 0) : new Vector3(0, 0, Mathf.Sign(away.z));
		Vector3 to = transform.position + step;

		RaycastHit ground = CandyCave.world.GetInfoAtPoint(to);
		// With no ground under the target, the block stays put.
		if (ground.collider != null) {
			transform.position = new Vector3(to.x, ground.point.y, to.z);
		}
	}

	protected override string Prefix() {
		return "bl";
	}

	public override Dictionary<string, object> Encode() {
		return EncodePosition(13);
	}

	public override void Decode(Dictionary<string, object> data) {
		transform.position = new Vector3((float) data["x"], (float) data["y"], (float) data["z"]);
	}
}
