using UnityEngine;

// An enemy that steals an item from a player and keeps it.
public class Ghost : Enemy {
	public AudioClip OnStealSound;

	InventoryItem stolenItem;

	public void SetStolenItem(InventoryItem item) {
		this.stolenItem = item;
	}

	public bool HasStolenItem() {
		return this.stolenItem != null;
	}
}
