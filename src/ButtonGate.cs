/*
 * Opens and closes a pair of gates based on named buttons and an optional switch, which it looks
 * up by name in the shared world. Init stores the names and starts a coroutine that polls every
 * 0.4 seconds, on the authority only. Open and Close play the gate animations and toggle the
 * blocking collider. Encode and Decode carry the gate's placement, names and state so other peers
 * can mirror the gate.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ButtonGate : MonoBehaviour, ITransmittable {
	public GameObject leftGate;
	public GameObject rightGate;
	public GameObject unwalkableArea;

	/// <summary>
	/// Guards Open and Close so each one acts only on a real change of state.
	/// </summary>
	bool open = false;
	bool switchEngaged = false;
	bool watching = false;
	List<string> targets;
	string gateSwitch;
	World world;

	public string animationName;

	//ITransmittable stuff
	static int gateID = 0;
	string encodedNetworkID;

	/// <summary>
	/// Watch reads world and targets, so this must run first; a repeat call swaps the names without
	/// starting a second loop.
	/// </summary>
	public void Init(List<string> targets, string gateSwitch) {
		world = CandyCave.world;
		this.targets = targets;
		this.gateSwitch = gateSwitch;

		if (!watching) StartWatching();
	}

	public void StartWatching() {
		watching = true;
		StartCoroutine(Watch());
	}

	IEnumerator Watch() {
		while (watching) {
			if (CandyCave.IsAuthority()) {
				bool shouldOpen = true;

				var gswitch = world.GetActor<Switch>(gateSwitch);
				// A switch that can't be found counts as not engaged. Buttons that can't be found
				// are skipped, so they don't hold the gate shut.
				if (gswitch == null || !gswitch.IsEngaged()) { //if switch is not engaged, use buttons
					if (targets.Count == 0) {
						shouldOpen = false;
					} else {
						foreach (string target in targets) {
							var button = world.GetActor<Button>(target);
							if (button != null && !button.IsEngaged()) {
								shouldOpen = false;
								Close();
								break;
							}
						}
					}
				} else { //if it is, switch is used
					// shouldOpen is still true here, so the gate opens below and the loop ends
					// after its wait.
					switchEngaged = true;
					watching = false;
				}

				if (shouldOpen) {
					Open();
				}
			}

			yield return new WaitForSeconds(0.4f);
		}
	}

	public void AddTarget(string target) {
		if (!open) targets.Add(target);
	}

	//This function doesn't coordinate/sync as write now, since it's not needed, but obviously, it could be in the future if it is needed
	public void Open() {
		if (!open) {
			leftGate.animation.Play(animationName + "LeftOpen");
			rightGate.animation.Play(animationName + "RightOpen");

			CandyCave.PlayAudio("gateOpenSound");

			unwalkableArea.collider.enabled = false;

			open = true;
		}
	}

	public void Close() {
		if (open) {
			leftGate.animation.Play(animationName + "LeftClose");
			rightGate.animation.Play(animationName + "RightClose");

			unwalkableArea.collider.enabled = true;

			open = false;
		}
	}

	public void GenerateNetworkID() {
		// The counter is static and shared by every gate, so successive calls end in _0, _1 and so
		// on.
		encodedNetworkID = "bg" + CandyCaveNet.GetNetworkID() + "_" + gateID;
		gateID++;
	}

	public string GetEncodedNetworkID() {
		return encodedNetworkID;
	}

	public void SetEncodedNetworkID(string newEncodedNetworkID) {
		encodedNetworkID = newEncodedNetworkID;
	}

	public Dictionary<string, object> Encode() {
		Dictionary<string, object> data = new Map {
			{"@", 10},
			{"x", transform.position.x},
			{"y", transform.position.y},
			{"z", transform.position.z},
			{"r", transform.rotation.eulerAngles.y},
			{"t", targets.ToArray()},
			{"m", gateSwitch},
			{"o", open},
			{"s", switchEngaged}
		};

		return data;
	}

	public void Decode(Dictionary<string, object> data) {
		switchEngaged = (bool) data["s"];
		// A gate whose switch is engaged opens and stops its own polling, so it stays open.
		if (switchEngaged) {
			Open();
			watching = false;
		} else {
			var isOpen = (bool) data["o"];

			if (isOpen) Open();
			else Close();
		}
	}

	public void RemoveSelf() {
		watching = false;
		Destroy(gameObject);
	}
}
