/// <summary>
/// A callback given the element that raised it, on a touch or at the end of a tween.
/// </summary>
public delegate void GUIElementDelegate(GUIElement sender);
