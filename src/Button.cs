using UnityEngine;
using System.Collections.Generic;

// A floor button, engaged while a player stands in its trigger.
public class Button : MonoBehaviour, ITransmittable {
	bool engaged = false;
	bool stayed = false;

	//ITransmittable stuff
	static int buttonID = 0;
	string encodedNetworkID;

	public bool IsEngaged() {
		return engaged;
	}

	void FixedUpdate() {
		// Released when no player stayed on it during the last step (the authority decides; others follow its data).
		if (CandyCave.IsAuthority()) {
			engaged = stayed;
		}
		stayed = false;
	}

	void OnTriggerEnter(Collider c) {
		OnTriggerStay(c);
	}

	void OnTriggerStay(Collider c) {
		if (c.gameObject.CompareTag("Player")) {
			stayed = true;
			engaged = true;
		}
	}

	void OnTriggerExit(Collider c) {
		if (c.gameObject.CompareTag("Player")) {
			engaged = false;
		}
	}

	public void GenerateNetworkID() {
		encodedNetworkID = "bt" + CandyCaveNet.GetNetworkID() + "_" + buttonID;
		buttonID++;
	}

	public string GetEncodedNetworkID() {
		return encodedNetworkID;
	}

	public void SetEncodedNetworkID(string newEncodedNetworkID) {
		encodedNetworkID = newEncodedNetworkID;
	}

	public Dictionary<string, object> Encode() {
		return new Map {
			{"@", 12},
			{"x", transform.position.x},
			{"y", transform.position.y},
			{"z", transform.position.z},
			{"e", engaged}
		};
	}

	public void Decode(Dictionary<string, object> data) {
		engaged = (bool) data["e"];
	}

	public void RemoveSelf() {
		Destroy(gameObject);
	}
}
