/*
 * Closes the home page through the InGameHomeButton on the same object, if it is on.
 */
using UnityEngine;

public class InGameUI : MonoBehaviour {

	public void CloseHomePage() {
		InGameHomeButton home = GetComponent<InGameHomeButton>();
		if (home != null && home.on) {
			home.CloseHomePage(null);
		}
	}
}
