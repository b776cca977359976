/// <summary>
/// Quintic easing over t from 0 to 1. easeIn is t^5, easeOut mirrors it, and easeInOut joins two
/// halves that meet at 0.5 when t is 0.5.
/// </summary>
public static class Easing {

	public static class Quintic {

		public static float easeIn(float t) {
			return t * t * t * t * t;
		}

		public static float easeOut(float t) {
			t -= 1;
			return t * t * t * t * t + 1;
		}

		public static float easeInOut(float t) {
			if (t < 0.5f) {
				return 16 * t * t * t * t * t;
			}
			t -= 1;
			return 16 * t * t * t * t * t + 1;
		}
	}
}
