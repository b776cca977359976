using UnityEngine;
using System.Collections.Generic;

// The player's visible body: it faces where the player looks. Its state travels in presence messages as "b".
public class PlayerBody : MonoBehaviour {
	Player Owner() {
		return transform.parent.GetComponent<Player>();
	}

	public Dictionary<string, object> Encode() {
		return new Map {
			{"r", transform.eulerAngles.y},
			{"h", Owner().health}
		};
	}

	public void Decode(Dictionary<string, object> data) {
		transform.rotation = Quaternion.Euler(0, (float) data["r"], 0);
		Owner().health = (float) data["h"];
	}
}
