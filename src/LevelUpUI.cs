/*
 * Shows a LevelUp text that grows from 0 to 1.5 in 0.4 s, shrinks back to 0 in 1.2 s, then
 * destroys itself.
 */
using UnityEngine;

public class LevelUpUI : MonoBehaviour {

	public void LevelUpStart() {
		GUIElement banner = GUI.CreateText("LevelUp", 0.5f, 0.6f, -50f);
		banner.passthrough = true;
		banner.scale = 0;
		banner.ScaleTo(0.4f, 1.5f, Easing.Quintic.easeOut, (GUIElement self) => {
			self.ScaleTo(1.2f, 0, Easing.Quintic.easeIn, (GUIElement gone) => { Destroy(gone.gameObject); });
		});
	}
}
