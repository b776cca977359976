using UnityEngine;
using System.Collections.Generic;

public class Chest : MonoBehaviour, ITransmittable {
	ItemCollections drops;
	bool opened = false;

	static int chestID = 0;
	string encodedNetworkID;

	public void SetDrops(ItemCollections drops) {
		this.drops = drops;
	}

	// Opened by a player walking into it: its drops scatter and it goes.
	void OnTriggerEnter(Collider c) {
		if (!this.opened && CandyCave.IsAuthority() && c.gameObject.CompareTag("Player")) {
			this.opened = true;
			CandyCave.world.Drop(this.transform.position, this.drops);
			CandyCave.world.DestroyActor(this);
		}
	}

	public void GenerateNetworkID() {
		this.encodedNetworkID = "ch" + CandyCaveNet.GetNetworkID() + "_" + chestID;
		chestID++;
	}

	public string GetEncodedNetworkID() {
		return this.encodedNetworkID;
	}

	public void SetEncodedNetworkID(string newEncodedNetworkID) {
		this.encodedNetworkID = newEncodedNetworkID;
	}

	public Dictionary<string, object> Encode() {
		return new Map {
			{"@", 4},
			{"x", this.transform.position.x},
			{"y", this.transform.position.y},
			{"z", this.transform.position.z},
			{"d", (int)this.drops}
		};
	}

	public void Decode(Dictionary<string, object> data) {
		this.drops = (ItemCollections)(int)data["d"];
	}

	public void RemoveSelf() {
		Destroy(this.gameObject);
	}
}
