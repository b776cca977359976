using UnityEngine;
using System.Collections;
using System.Collections.Generic;

// An item lying in the level until the local authority awards it to a player.
public class InventoryItemObject : LevelActor {
	public string itemID;
	public Dictionary<string, object> data;
	public int ownerNetworkID;

	int awardee = 0; // networkID of the remote player it was awarded to
	bool awarded = false;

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

	protected override string Prefix() {
		return "io";
	}

	public override Dictionary<string, object> Encode() {
		Map encoded = EncodePosition(3);
		encoded.Add("i", itemID);
		encoded.Add("d", this.data);
		encoded.Add("o", ownerNetworkID);
		encoded.Add("a", awardee);
		return encoded;
	}

	public override void Decode(Dictionary<string, object> data) {
		itemID = (string) data["i"];
		this.data = (Dictionary<string, object>) data["d"];
		ownerNetworkID = (int) data["o"];
		awardee = (int) data["a"];

		if (!awarded && awardee != 0 && CandyCave.mainPlayer != null && awardee == CandyCave.mainPlayer.networkID) {
			awarded = true;
			CandyCave.PickupItem(CreateItem());
		}
	}
}
