using UnityEngine;
using System.Collections.Generic;

// A switch that, once engaged, stays engaged (it opens its ButtonGate for good).
public class Switch : LevelActor {
	bool engaged = false;

	public bool IsEngaged() {
		return engaged;
	}

	public void Engage() {
		engaged = true;
	}

	protected override string Prefix() {
		return "sw";
	}

	public override Dictionary<string, object> Encode() {
		Map encoded = EncodePosition(11);
		encoded.Add("e", engaged);
		return encoded;
	}

	public override void Decode(Dictionary<string, object> data) {
		if ((bool) data["e"]) Engage();
	}
}
