/// <summary>
/// Maps progress t to eased progress, as the Easing curves do.
/// </summary>
public delegate float EasingDelegate(float t);
