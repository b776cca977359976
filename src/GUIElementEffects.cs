/*
 * Plays short multi-step scale and move animations on a GUIElement by chaining ScaleTo and
 * TransitionTo calls. Each later step starts from the completion callback of the one before, so
 * the steps run one after another rather than at once. The optional onComplete runs once after the
 * final step and may be null. Step times are fractions of the given duration, and BounceScaleUp
 * does not use all of it.
 */
using System;
using UnityEngine;

public class GUIElementEffects {

	/// <summary>
	/// Only two thirds of duration are used: with the default 0.4 each step takes about 0.133 s, so
	/// the bounce ends after about 0.267 s.
	/// </summary>
	public static void BounceScaleUp(GUIElement elem, float maxScale, float endScale, float duration = 0.4f, Action onComplete=null) {
		elem.ScaleTo(duration/3, maxScale, Easing.Quintic.easeIn, (GUIElement self) => {
			self.ScaleTo( duration/3, endScale, Easing.Quintic.easeOut, (GUIElement self2) => {
				if (onComplete != null) { onComplete(); }	
			});
		});
	}

	public static void BounceScaleUpDown(GUIElement elem, float maxScale, float minScale, float endScale, float duration = 0.4f, Action onComplete=null) {
		elem.ScaleTo(duration/3, maxScale, Easing.Quintic.easeIn, (GUIElement self) => {
			self.ScaleTo( duration/3, minScale, Easing.Quintic.easeIn, (GUIElement self2) => {
				self2.ScaleTo(duration/3, endScale, Easing.Quintic.easeOut, (GUIElement self3) => {
					if (onComplete != null) { onComplete(); }	
				});
			});
		});
	}

	public static void BounceVertical(GUIElement elem, float offset, float duration = 0.4f, Action onComplete=null) {
		// The start position is read before any move, so the last step returns to it even though
		// the element has moved. The middle step goes offset past it on the other side.
		Vector3 pos = elem.fixedPosition;

		elem.TransitionTo(duration/3, pos + new Vector3(0, offset, 0), GUIElement.NO_DEPTH_CHANGE, Easing.Quintic.easeIn, (GUIElement self) => {
			self.TransitionTo( duration/3, pos - new Vector3(0, offset, 0), GUIElement.NO_DEPTH_CHANGE, Easing.Quintic.easeIn, (GUIElement self2) => {
				self2.TransitionTo(duration/3, pos, GUIElement.NO_DEPTH_CHANGE, Easing.Quintic.easeIn, (GUIElement self3) => {
					if (onComplete != null) { onComplete(); }	
				});
			});
		});

	}

	public static void BounceHorizontal(GUIElement elem, float offset, float duration = 0.4f, Action onComplete=null) {
		Vector3 pos = elem.fixedPosition;

		 elem.TransitionTo(duration/3, pos + new Vector3(offset, 0, 0), GUIElement.NO_DEPTH_CHANGE, Easing.Quintic.easeIn, (GUIElement self) => {
			self.TransitionTo( duration/3, pos - new Vector3(offset, 0, 0), GUIElement.NO_DEPTH_CHANGE, Easing.Quintic.easeInOut, (GUIElement self2) => {
				self2.TransitionTo(duration/3, pos, GUIElement.NO_DEPTH_CHANGE, Easing.Quintic.easeOut, (GUIElement self3) => {
					if (onComplete != null) { onComplete(); }	
				});
			});
		});
	}

	public static void ScaleUpShrink(GUIElement elem, float maxScale, float duration = 0.4f, Action onComplete=null) {
		elem.ScaleTo(duration/2, maxScale, Easing.Quintic.easeIn, (GUIElement self) => {
			// Ends at a scale of 0.0001 rather than 0. The element is not hidden here.
			self.ScaleTo(duration/2, 0.0001f, Easing.Quintic.easeInOut, (GUIElement self2) => {
				if (onComplete != null) { onComplete(); }	
			});
		});
	}

	public static void Shrink(GUIElement elem, float duration = 0.4f, Action onComplete=null) {
		elem.ScaleTo(duration, 0.0001f, Easing.Quintic.easeInOut, (GUIElement self2) => {
			if (onComplete != null) { onComplete(); }	
		});
	}

	public static void TransitionToWithOvershoot(GUIElement elem, float time, Vector2 pos, Vector2 overshootBy, float depth=GUIElement.NO_DEPTH_CHANGE, Action onComplete=null) {
		 // Three quarters of time reach pos plus overshootBy and the last quarter eases back to
		 // pos. With time 1 that is 0.75 s, then 0.25 s.
		 elem.TransitionTo(time*0.75f, pos + overshootBy, depth, Easing.Quintic.easeIn, (GUIElement self) => {
			self.TransitionTo( time*0.25f, pos, depth, Easing.Quintic.easeOut, (GUIElement self2) => {
				if (onComplete != null) { onComplete(); }	
			});
		});
	}

}
