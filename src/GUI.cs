using UnityEngine;
using System.Collections;

public static class GUI {

	static Hashtable strings;

	public static GUIElement Create(string image, string pressedImage, float x = 0, float y = 0, float depth = 0) {
		GUIElement element = Make(image, x, y, depth);
		element.image = image;
		element.pressedImage = pressedImage;
		return element;
	}

	public static GUIElement CreateText(string textOrKey, float x = 0, float y = 0, float depth = 0) {
		Hashtable data = LocalStringData(textOrKey);
		GUIElement element = Make("text", x, y, depth);
		element.text = data != null && data["text"] != null ? (string)data["text"] : textOrKey;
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
		element.width = element.height = 1;
		element.passthrough = true;
		element.SetColor(new Color32(0, 0, 0, 255), (byte)(Mathf.Clamp01(alpha) * 255 + 0.5f));
		return element.gameObject;
	}

	public static ProgressBarDelegate CreateProgressBar(GUIElement parent, float x, float y, float depth, Color32 color) {
		GUIElement bar = Create("progress-bar.png", "progress-bar.png", x, y, depth);
		if (parent != null) {
			bar.SetParent(parent);
			bar.SetFixedPosition(x, y);
		}
		bar.SetColor(color);
		return (float progress) => {
			bar.fill = Mathf.Clamp01(progress);
			return progress;
		};
	}

	public static Hashtable LocalStringData(string key) {
		if (strings == null) {
			strings = CandyCave.LoadResourceTable("strings");
		}
		return strings == null || key == null ? null : strings[key] as Hashtable;
	}

	static GUIElement Make(string name, float x, float y, float depth) {
		GameObject go = new GameObject(name);
		go.transform.position = new Vector3(x, y, depth);
		GUIElement element = go.AddComponent<GUIElement>();
		element.depth = depth;
		element.SetPosition(x, y);
		return element;
	}
}
