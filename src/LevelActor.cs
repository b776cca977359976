using UnityEngine;
using System.Collections.Generic;

// A level object that the local authority places and keeps in sync (switch, button, block, locked gate, chest,
// item): its encoded network id, like ButtonGate's, the "@" type and position its data starts with, and its removal.
public abstract class LevelActor : MonoBehaviour, ITransmittable {
	//ITransmittable stuff
	static int actorID = 0;
	string encodedNetworkID;

	// The network id's prefix, like ButtonGate's "bg".
	protected abstract string Prefix();

	public void GenerateNetworkID() {
		encodedNetworkID = Prefix() + CandyCaveNet.GetNetworkID() + "_" + actorID;
		actorID++;
	}

	public string GetEncodedNetworkID() {
		return encodedNetworkID;
	}

	public void SetEncodedNetworkID(string newEncodedNetworkID) {
		encodedNetworkID = newEncodedNetworkID;
	}

	public abstract Dictionary<string, object> Encode();

	public abstract void Decode(Dictionary<string, object> data);

	protected Map EncodePosition(int type) {
		return new Map {
			{"@", type},
			{"x", transform.position.x},
			{"y", transform.position.y},
			{"z", transform.position.z}
		};
	}

	public void RemoveSelf() {
		Destroy(gameObject);
	}
}
