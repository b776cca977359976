/*
 * Registers itself as the instance, creates a passthrough container at the bottom centre of the
 * screen, and passes removals on to the game's inventory.
 */
using UnityEngine;

public class InventoryUI : MonoBehaviour {

	public static InventoryUI instance;
	public GUIElement invParent;
	public float openConstant = 0.3f;

	void Awake() {
		instance = this;
		this.invParent = GUI.CreateContainer(0.5f, 0f, 0f);
	}

	public void RemoveOrDecrement(string itemID, int count) {
		CandyCave.instance.inventory.RemoveOrDecrement(itemID, count);
	}

	public void RemoveOrDecrement(InventoryItem item, int count) {
		CandyCave.instance.inventory.RemoveOrDecrement(item, count);
	}
}
