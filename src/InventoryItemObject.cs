using UnityEngine;
using System.Collections;
using System.Collections.Generic;

// An item lying in the level until the local authority awards it to a player.
public class InventoryItemObject : MonoBehaviour, ITransmittable {
	public string itemID;
	public Dictionary<string, object> data;
	public int ownerNetworkID;

	int awardee = 0; // networkID of the remote player it was awarded to
	bool awarded = false;

	//ITransmittable stuff
	static int itemObjectID = 0;
	string encodedNetworkID;

	InventoryItem CreateItem() {
		InventoryItem item = new InventoryItem(itemID);
		item.Decode(data);
		return item;
	}

	public void AttemptToAwardTo(Player p) {
		if (awarded) {
			return;
		}

		if (p == CandyCave.mainPlayer) {
			if (CandyCave.PickupItem(CreateItem())) {
				awarded = true;
				CandyCave.world.DestroyActor(this);
			}
		} else {
			// The remote player picks it up when it sees itself in "a"; remove it once that update is out.
			awarded = true;
			awardee = p.networkID;
			CandyCave.DoPublishUpdate();
			StartCoroutine(DestroyAfterUpdate());
		}
	}

	IEnumerator DestroyAfterUpdate() {
		yield return new WaitForSeconds(1.0f);
		CandyCave.world.DestroyActor(this);
	}

	public void GenerateNetworkID() {
		encodedNetworkID = "io" + CandyCaveNet.GetNetworkID() + "_" + itemObjectID;
		itemObjectID++;
	}

	public string GetEncodedNetworkID() {
		return encodedNetworkID;
	}

	public void SetEncodedNetworkID(string newEncodedNetworkID) {
		encodedNetworkID = newEncodedNetworkID;
	}

	public Dictionary<string, object> Encode() {
		return new Map {
			{"@", 3},
			{"x", transform.position.x},
			{"y", transform.position.y},
			{"z", transform.position.z},
			{"i", itemID},
			{"d", data},
			{"o", ownerNetworkID},
			{"a", awardee}
		};
	}

	public void Decode(Dictionary<string, object> data) {
		itemID = (string) data["i"];
		this.data = (Dictionary<string, object>) data["d"];
		ownerNetworkID = (int) data["o"];
		awardee = (int) data["a"];

		if (!awarded && awardee != 0 && CandyCave.mainPlayer != null && awardee == CandyCave.mainPlayer.networkID) {
			awarded = true;
			CandyCave.PickupItem(CreateItem());
		}
	}

	public void RemoveSelf() {
		Destroy(gameObject);
	}
}
