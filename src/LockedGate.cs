using UnityEngine;
using System.Collections.Generic;

// A gate that blocks the way until it is opened, then stays open.
public class LockedGate : MonoBehaviour, ITransmittable {
	bool open = false;

	//ITransmittable stuff
	static int gateID = 0;
	string encodedNetworkID;

	public void Open() {
		if (!open) {
			collider.enabled = false;
			open = true;
		}
	}

	public void GenerateNetworkID() {
		encodedNetworkID = "lg" + CandyCaveNet.GetNetworkID() + "_" + gateID;
		gateID++;
	}

	public string GetEncodedNetworkID() {
		return encodedNetworkID;
	}

	public void SetEncodedNetworkID(string newEncodedNetworkID) {
		encodedNetworkID = newEncodedNetworkID;
	}

	public Dictionary<string, object> Encode() {
		return new Map {
			{"@", 14},
			{"x", transform.position.x},
			{"y", transform.position.y},
			{"z", transform.position.z},
			{"o", open}
		};
	}

	public void Decode(Dictionary<string, object> data) {
		if ((bool) data["o"]) Open();
	}

	public void RemoveSelf() {
		Destroy(gameObject);
	}
}
