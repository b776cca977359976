using UnityEngine;
using System.Collections.Generic;

// A floor button, engaged while a player stands in its trigger.
public class Button : LevelActor {
	bool engaged = false;
	bool stayed = false;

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

	protected override string Prefix() {
		return "bt";
	}

	public override Dictionary<string, object> Encode() {
		Map encoded = EncodePosition(12);
		encoded.Add("e", engaged);
		return encoded;
	}

	public override void Decode(Dictionary<string, object> data) {
		engaged = (bool) data["e"];
	}
}
