/*
 * A screen element that draws nothing. It holds what to show, a position in screen fractions
 * (relative to its parent if it has one), a size, a depth and a scale, and does its own hit
 * testing of mouse releases. Every element adds itself to a static list. On a release frame one
 * element routes the tap to the nearest hit element, which flips if it is a toggle and raises
 * onTouchUpInside. Each frame an element also follows its world anchor, if it has one, and steps
 * one move tween and one scale tween.
 */
using UnityEngine;
using System.Collections.Generic;

public class GUIElement : MonoBehaviour {

	/// <summary>
	/// Passed as the depth to TransitionTo to keep the current depth.
	/// </summary>
	public const float NO_DEPTH_CHANGE = -99999;
	const float CHAR_WIDTH = 0.02f;
	const float LINE_HEIGHT = 0.04f;
	/// <summary>
	/// A world x of 10 maps to screen x 0.5 + 10*0.02 = 0.7.
	/// </summary>
	const float WORLD_TO_SCREEN = 0.02f;

	/// <summary>
	/// Destroyed elements stay in the list until the next tap prunes them.
	/// </summary>
	static List<GUIElement> all = new List<GUIElement>();
	static int touchFrame = -1;
	static GUIElement touchBy;

	public event GUIElementDelegate onTouchUpInside;

	// What a renderer would draw. Images have no art here: each is a blank placeholder of one size.
	public string image, pressedImage, offImage;
	public float width = 0.2f, height = 0.1f;
	public float depth;
	public bool hidden, passthrough, isToggle;
	public Color32 color = new Color32(255, 255, 255, 255);
	public byte alpha = 255;
	public Color textColor = Color.white;
	public TextAnchor textAnchor = TextAnchor.MiddleCenter;
	public float fill;
	public string text;

	public Vector2 fixedPosition { get; private set; }

	GUIElement parent;
	GameObject worldAnchor;
	bool toggleState;
	Tween moveTween, scaleTween;

	class Tween {
		public float time, elapsed;
		public EasingDelegate easing;
		public System.Action<float> apply;
		public GUIElementDelegate onComplete;
	}

	void Awake() {
		all.Add(this);
	}

	void Update() {
		if (this.worldAnchor != null) {
			FollowWorldAnchor();
		}
		Step(ref this.moveTween);
		Step(ref this.scaleTween);

		// Only the first element updating in a release frame routes the tap. A later element in
		// the same frame routes it again only if the element that claimed it is gone.
		if (Input.GetMouseButtonUp(0) && (touchFrame != Time.frameCount || touchBy == null)) {
			touchFrame = Time.frameCount;
			touchBy = this;
			Touch();
		}
	}

	void Step(ref Tween slot) {
		Tween tween = slot;
		if (tween == null) {
			return;
		}
		tween.elapsed += Time.deltaTime;
		// A time of zero or less ends the tween at once with t = 1. With time 0.4 and 0.2 elapsed,
		// t is 0.5.
		float t = tween.time > 0 ? Mathf.Clamp01(tween.elapsed / tween.time) : 1f;
		tween.apply(tween.easing != null ? tween.easing(t) : t);
		if (t < 1f) {
			return;
		}
		// The slot is cleared before onComplete runs, so a callback that starts a new tween of the
		// same kind, like LevelUpUI's chained ScaleTo, keeps it.
		slot = null;
		if (tween.onComplete != null) {
			tween.onComplete(this);
		}
	}

	// The topmost (nearest) live element under the tap that is neither hidden nor passthrough gets the touch.
	static void Touch() {
		Vector3 mouse = Input.mousePosition;
		Vector2 tap = new Vector2(mouse.x / Screen.width, mouse.y / Screen.height);
		// Drops destroyed elements before searching.
		all.RemoveAll((GUIElement e) => e == null);

		GUIElement top = null;
		foreach (GUIElement e in all) {
			// A lower world depth is nearer, and on a tie the later element in the list wins.
			if (e.Hits(tap) && (top == null || e.worldDepth <= top.worldDepth)) {
				top = e;
			}
		}
		if (top == null) {
			return;
		}
		if (top.isToggle) {
			top.toggleState = !top.toggleState;
		}
		if (top.onTouchUpInside != null) {
			top.onTouchUpInside(top);
		}
	}

	bool Hits(Vector2 tap) {
		if (this.hidden || this.passthrough || !this.gameObject.activeInHierarchy) {
			return false;
		}
		Vector2 c = this.position, size = this.size;
		// Hit when the tap lies within half the size of the centre on both axes, edges included.
		// For a centre at (0.5,0.5) and a size of (0.2,0.1), a tap at (0.6,0.55) hits and one at
		// (0.61,0.5) misses.
		return System.Math.Abs(tap.x - c.x) * 2 <= size.x && System.Math.Abs(tap.y - c.y) * 2 <= size.y;
	}

	// A child's fixed position is a fraction of its parent's size: 0.5 is the parent's edge.
	public Vector2 position {
		get {
			if (this.parent == null) {
				return this.fixedPosition;
			}
			Vector2 size = this.parent.size;
			// With the parent at (0.5,0.5) and a size of (0.5,0.5), a fixed position of (0.5,0)
			// lands at (0.75,0.5).
			return this.parent.position + new Vector2(this.fixedPosition.x * size.x, this.fixedPosition.y * size.y);
		}
	}

	Vector2 size {
		// The size includes the scales of the element and all its ancestors.
		get { return new Vector2(this.fixedWidth, this.fixedHeight) * this.worldScale; }
	}

	float worldScale {
		// Scales multiply down the parent chain, while depths add.
		get { return this.parent == null ? this.scale : this.parent.worldScale * this.scale; }
	}

	float worldDepth {
		get { return this.parent == null ? this.depth : this.parent.worldDepth + this.depth; }
	}

	public float scale {
		get { return this.transform.localScale.x; }
		set { this.transform.localScale = new Vector3(value, value, value); }
	}

	public float fixedWidth {
		// Text width is estimated from its length: 10 characters give 0.2 of the screen, on one
		// line of 0.04.
		get { return this.text != null ? this.text.Length * CHAR_WIDTH : this.width; }
	}

	public float fixedHeight {
		get { return this.text != null ? LINE_HEIGHT : this.height; }
	}

	public void SetText(string text) {
		this.text = text;
	}

	public void SetColor(Color32 color, byte alpha = 255) {
		this.color = color;
		this.alpha = alpha;
	}

	public bool GetToggleState() {
		return this.toggleState;
	}

	public void SetToggleState(bool state) {
		this.toggleState = state;
	}

	// Keeps the screen position; the fixed position becomes relative to the new parent.
	public void SetParent(GUIElement parent) {
		// Read before the parent changes, since position depends on the parent.
		Vector2 screen = this.position;
		this.parent = parent;
		this.transform.parent = parent != null ? parent.transform : null;
		SetPosition(screen.x, screen.y);
	}

	public void SetFixedPosition(float x, float y) {
		this.fixedPosition = new Vector2(x, y);
	}

	public void SetPosition(float x, float y) {
		Vector2 screen = new Vector2(x, y);
		if (this.parent == null) {
			this.fixedPosition = screen;
			return;
		}
		Vector2 size = this.parent.size, offset = screen - this.parent.position;
		// A parent with zero size on an axis gives 0 there, with no division.
		this.fixedPosition = new Vector2(size.x == 0 ? 0 : offset.x / size.x, size.y == 0 ? 0 : offset.y / size.y);
	}

	public void SetWorldAnchor(GameObject target) {
		this.worldAnchor = target;
		FollowWorldAnchor();
	}

	void FollowWorldAnchor() {
		Vector3 p = this.worldAnchor.transform.position;
		// World x and z map to screen x and y around the centre; world y is ignored.
		SetPosition(0.5f + p.x * WORLD_TO_SCREEN, 0.5f + p.z * WORLD_TO_SCREEN);
	}

	// Scales the text so its estimated width fits the container's width less padding (pixels), at most maxScale.
	public void FitTextInside(GUIElement container, float padding, float maxScale, bool grow = false) {
		// Measured with the parent's scaling but not the element's own, so the fit found is the
		// element's own scale to use.
		float textWidth = this.fixedWidth * (this.parent != null ? this.parent.worldScale : 1f);
		if (textWidth <= 0) {
			return;
		}
		// Padding in pixels becomes a fraction of the screen width.
		float room = container.size.x - padding / Screen.width;
		float fit = System.Math.Max(0f, System.Math.Min(maxScale, room / textWidth));
		// Unless grow is set, the scale only shrinks. With room 0.4, text 0.2 and maxScale 1.5,
		// fit is 1.5, but a current scale of 1 stays 1.
		this.scale = grow ? fit : System.Math.Min(fit, this.scale);
	}

	// Moves the fixed position (the screen position for a root) over game time.
	public void TransitionTo(float time, Vector2 pos, float depth, EasingDelegate easing, GUIElementDelegate onComplete = null) {
		// The start is taken at call time, and a new call replaces an unfinished move, starting
		// from wherever it got to.
		Vector2 from = this.fixedPosition;
		float fromDepth = this.depth;
		float toDepth = depth == NO_DEPTH_CHANGE ? fromDepth : depth;
		this.moveTween = new Tween { time = time, easing = easing, onComplete = onComplete, apply = (float k) => {
			this.fixedPosition = from * (1 - k) + pos * k;
			this.depth = fromDepth * (1 - k) + toDepth * k;
		} };
	}

	public void ScaleTo(float time, float scale, EasingDelegate easing, GUIElementDelegate onComplete = null) {
		// The start scale is taken at call time; a new call replaces an unfinished scale tween.
		float from = this.scale;
		this.scaleTween = new Tween { time = time, easing = easing, onComplete = onComplete, apply = (float k) => {
			this.scale = from * (1 - k) + scale * k;
		} };
	}
}
