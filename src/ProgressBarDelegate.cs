/// <summary>
/// A callback that maps one float, named progress, to another float.
/// </summary>
public delegate float ProgressBarDelegate(float progress);
