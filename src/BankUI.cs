using UnityEngine;

public class BankUI : MonoBehaviour {

	public static BankUI instance;
	public bool premiumBankIsOpen;

	GUIElement bank;

	void Awake() {
		instance = this;
	}

	// Shows the bank; there is no store behind it, so it only offers to close.
	public bool Open() {
		if (this.bank == null) {
			this.bank = PopUp.Box("BankTitle", 0.5f, -200f);
			PopUp.Button(this.bank, "x.png", "x-depressed.png", 0.47f, 0.13f).onTouchUpInside += (GUIElement sender) => { Close(); };
		}
		this.premiumBankIsOpen = true;
		return true;
	}

	public void Close() {
		if (this.bank != null) {
			Destroy(this.bank.gameObject);
			this.bank = null;
		}
		this.premiumBankIsOpen = false;
	}
}
