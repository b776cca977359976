using UnityEngine;
using System.Collections.Generic;

// A switch that, once engaged, stays engaged (it opens its ButtonGate for good).
public class Switch : MonoBehaviour, ITransmittable {
	bool engaged = false;

	//ITransmittable stuff
	static int switchID = 0;
	string encodedNetworkID;

	public bool IsEngaged() {
		return engaged;
	}

	public void Engage() {
		engaged = true;
	}

	public void GenerateNetworkID() {
		encodedNetworkID = "sw" + CandyCaveNet.GetNetworkID() + "_" + switchID;
		switchID++;
	}

	public string GetEncodedNetworkID() {
		return encodedNetworkID;
	}

	public void SetEncodedNetworkID(string newEncodedNetworkID) {
		encodedNetworkID = newEncodedNetworkID;
	}

	public Dictionary<string, object> Encode() {
		return new Map {
			{"@", 11},
			{"x", transform.position.x},
			{"y", transform.position.y},
			{"z", transform.position.z},
			{"e", engaged}
		};
	}

	public void Decode(Dictionary<string, object> data) {
		if ((bool) data["e"]) Engage();
	}

	public void RemoveSelf() {
		Destroy(gameObject);
	}
}
