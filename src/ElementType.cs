/// <summary>
/// Element kinds: None or Frost.
/// </summary>
public enum ElementType {
	None,
	Frost
}
