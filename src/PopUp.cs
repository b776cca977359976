/*
 * Shows pop-up boxes built from the game's GUI elements. Box centres an image at (0.5, y) with a
 * fitted line of text, and Button parents an image button to a box at an offset. Close destroys
 * the box, then hands it to the optional callback. InventoryFull closes its box after a delay,
 * while LoadingTutorial waits for a button.
 */
using UnityEngine;
using System.Collections;

public class PopUp {

	public static Color darkOrange = new Color(0.8f, 0.33f, 0f);

	public void InventoryFull(float time, float y, float depth, GUIElementDelegate cb) {
		GUIElement box = Box("InventoryFull", y, depth);
		// The timer runs as a coroutine on the box itself, so destroying the box first also
		// cancels the timed close and its callback.
		box.StartCoroutine(CloseAfter(box, time, cb));
	}

	public void LoadingTutorial(bool toTutorial, float y, float depth, GUIElementDelegate cb) {
		GUIElement box = Box(toTutorial ? "LoadTutorial" : "LeaveTutorial", y, depth);
		Button(box, "okay-button.png", "okay-button-depressed.png", 0.1f, -0.23f).onTouchUpInside += (GUIElement sender) => {
			// Loads scene 4 or scene 1 without closing the box or calling cb.
			Application.LoadLevel(toTutorial ? 4 : 1);
		};
		Button(box, "x.png", "x-depressed.png", 0.47f, 0.13f).onTouchUpInside += (GUIElement sender) => { Close(box, cb); };
	}

	// A box centred at (0.5, y) with a line of text; buttons go nearer than it.
	public static GUIElement Box(string textKey, float y, float depth) {
		GUIElement box = GUI.Create("box-girl-blank.png", "box-girl-blank.png", 0.5f, y, depth);
		GUIElement text = GUI.CreateText(textKey, 0, 0, -1);
		text.SetParent(box);
		text.SetFixedPosition(0, 0.02f);
		text.FitTextInside(box, 20, 1f, true);
		return box;
	}

	public static GUIElement Button(GUIElement box, string image, string pressedImage, float x, float y) {
		GUIElement button = GUI.Create(image, pressedImage, 0, 0, -1);
		button.SetParent(box);
		button.SetFixedPosition(x, y);
		return button;
	}

	static void Close(GUIElement box, GUIElementDelegate cb) {
		GameObject.Destroy(box.gameObject);
		if (cb != null) {
			cb(box);
		}
	}

	IEnumerator CloseAfter(GUIElement box, float time, GUIElementDelegate cb) {
		yield return new WaitForSeconds(time);
		Close(box, cb);
	}
}
