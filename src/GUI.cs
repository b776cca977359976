/*
 * Creates GUIElements. Each creator makes a GameObject named after its image or a fixed name,
 * places it at screen fractions x and y with a depth, and takes its size from a small table. Text
 * elements look up their text in the strings resource, loaded on first use, and fall back to
 * showing the key itself. Text, containers and the dimmer are passthrough, so taps reach what lies
 * under them.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public static class GUI {

	static Hashtable strings;

	// Placeholder sizes (fractions of the screen) of the dimmer and of what others are laid out within; every
	// other image is 0.2 x 0.1. The unit square anchors screen-wide layouts; a container holds a column of
	// buttons (the settings list).
	static readonly Dictionary<string, Vector2> sizes = new Dictionary<string, Vector2> {
		{ "dimmer", new Vector2(1, 1) },
		{ "square.png", new Vector2(1, 1) },
		{ "container", new Vector2(0.5f, 0.5f) },
		{ "box-girl-blank.png", new Vector2(0.6f, 0.4f) },
		{ "death-next-level-screen-blank.png", new Vector2(0.6f, 0.6f) },
	};

	public static GUIElement Create(string image, string pressedImage, float x = 0, float y = 0, float depth = 0) {
		GUIElement element = Make(image, x, y, depth);
		element.image = image;
		element.pressedImage = pressedImage;
		return element;
	}

	public static GUIElement CreateText(string textOrKey, float x = 0, float y = 0, float depth = 0) {
		Hashtable data = LocalStringData(textOrKey);
		GUIElement element = Make("text", x, y, depth);
		// A key with a text entry shows that text; anything else is shown as written, so literal
		// text works too.
		element.text = data != null && data["text"] != null ? (string)data["text"] : textOrKey;
		element.passthrough = true;
		return element;
	}

	public static GUIElement CreateContainer(float x, float y, float depth) {
		GUIElement element = Make("container", x, y, depth);
		element.passthrough = true;
		return element;
	}

	public static GUIElement CreateToggle(string onImage, string pressedImage, string offImage, float x = 0, float y = 0, float depth = 0) {
		GUIElement element = Create(onImage, pressedImage, x, y, depth);
		element.offImage = offImage;
		element.isToggle = true;
		return element;
	}

	public static GameObject CreateDimmer(float alpha) {
		GUIElement element = Make("dimmer", 0.5f, 0.5f, 0);
		element.passthrough = true;
		// Alpha is clamped and rounded: 0.5 gives 0.5*255+0.5 = 128.
		element.SetColor(new Color32(0, 0, 0, 255), (byte)(Mathf.Clamp01(alpha) * 255 + 0.5f));
		return element.gameObject;
	}

	public static ProgressBarDelegate CreateProgressBar(GUIElement parent, float x, float y, float depth, Color32 color) {
		GUIElement bar = Create("progress-bar.png", "progress-bar.png", x, y, depth);
		if (parent != null) {
			// SetParent keeps the screen position; SetFixedPosition then reads x and y again as
			// fractions of the parent's size.
			bar.SetParent(parent);
			bar.SetFixedPosition(x, y);
		}
		bar.SetColor(color);
		// The returned setter clamps the fill to 0..1 but hands back the unclamped value.
		return (float progress) => {
			bar.fill = Mathf.Clamp01(progress);
			return progress;
		};
	}

	public static Hashtable LocalStringData(string key) {
		// Loaded on first use; if the load gives null, it is tried again on the next call.
		if (strings == null) {
			strings = CandyCave.LoadResourceTable("strings");
		}
		// An entry that is not a Hashtable also gives null.
		return strings == null || key == null ? null : strings[key] as Hashtable;
	}

	static GUIElement Make(string name, float x, float y, float depth) {
		GameObject go = new GameObject(name);
		go.transform.position = new Vector3(x, y, depth);
		GUIElement element = go.AddComponent<GUIElement>();
		Vector2 size;
		// Names not in the table keep the default 0.2 x 0.1.
		if (sizes.TryGetValue(name, out size)) {
			element.width = size.x;
			element.height = size.y;
		}
		element.depth = depth;
		// Without a parent, x and y become the fixed position directly.
		element.SetPosition(x, y);
		return element;
	}
}
