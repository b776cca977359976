/// <summary>
/// Kinds of area effect: explosion, projectile or heal.
/// </summary>
public enum AOEType {
	Explosion,
	Projectile,
	Heal
}
