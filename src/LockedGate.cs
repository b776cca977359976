using UnityEngine;
using System.Collections.Generic;

// A gate that blocks the way until it is opened, then stays open.
public class LockedGate : LevelActor {
	bool open = false;

	public void Open() {
		if (!open) {
			collider.enabled = false;
			open = true;
		}
	}

	protected override string Prefix() {
		return "lg";
	}

	public override Dictionary<string, object> Encode() {
		Map encoded = EncodePosition(14);
		encoded.Add("o", open);
		return encoded;
	}

	public override void Decode(Dictionary<string, object> data) {
		if ((bool) data["o"]) Open();
	}
}
