/// <summary>
/// The weapon kinds; NoWeapon, with value 0, is the default.
/// </summary>
public enum WeaponType {
	NoWeapon,
	Staff,
	Wand,
	Sword
}
