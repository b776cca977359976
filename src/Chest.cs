/*
 * A chest that, on the authority, scatters its drop collection where it stands and removes itself
 * the first time a player walks into it. Its data carry its position as type 4 and its collection
 * as an int.
 */
using UnityEngine;
using System.Collections.Generic;

public class Chest : LevelActor {
	ItemCollections drops;
	bool opened = false;

	public void SetDrops(ItemCollections drops) {
		this.drops = drops;
	}

	// Opened by a player walking into it: its drops scatter and it goes.
	void OnTriggerEnter(Collider c) {
		if (!this.opened && CandyCave.IsAuthority() && c.gameObject.CompareTag("Player")) {
			// Set before dropping, so further trigger calls that come before the object is gone
			// drop nothing more.
			this.opened = true;
			CandyCave.world.Drop(this.transform.position, this.drops);
			CandyCave.world.DestroyActor(this);
		}
	}

	protected override string Prefix() {
		return "ch";
	}

	public override Dictionary<string, object> Encode() {
		Map encoded = EncodePosition(4);
		encoded.Add("d", (int)this.drops);
		return encoded;
	}

	public override void Decode(Dictionary<string, object> data) {
		this.drops = (ItemCollections)(int)data["d"];
	}
}
