using UnityEngine;
using System.Collections.Generic;

// A block that players push one unit at a time over the ground.
public class Block : MonoBehaviour, ITransmittable {
	//ITransmittable stuff
	static int blockID = 0;
	string encodedNetworkID;

	public void Push(Vector3 fromPosition) {
		Vector3 away = transform.position - fromPosition;
		Vector3 step = Mathf.Abs(away.x) >= Mathf.Abs(away.z) ? new Vector3(Mathf.Sign(away.x), 0, 0) : new Vector3(0, 0, Mathf.Sign(away.z));
		Vector3 to = transform.position + step;

		RaycastHit ground = CandyCave.world.GetInfoAtPoint(to);
		if (ground.collider != null) {
			transform.position = new Vector3(to.x, ground.point.y, to.z);
		}
	}

	public void GenerateNetworkID() {
		encodedNetworkID = "bl" + CandyCaveNet.GetNetworkID() + "_" + blockID;
		blockID++;
	}

	public string GetEncodedNetworkID() {
		return encodedNetworkID;
	}

	public void SetEncodedNetworkID(string newEncodedNetworkID) {
		encodedNetworkID = newEncodedNetworkID;
	}

	public Dictionary<string, object> Encode() {
		return new Map {
			{"@", 13},
			{"x", transform.position.x},
			{"y", transform.position.y},
			{"z", transform.position.z}
		};
	}

	public void Decode(Dictionary<string, object> data) {
		transform.position = new Vector3((float) data["x"], (float) data["y"], (float) data["z"]);
	}

	public void RemoveSelf() {
		Destroy(gameObject);
	}
}
