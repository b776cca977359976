/*
 * Builds and runs the game-over screen once OnDeath is called. It adds a dimmer and a panel that
 * slides into the centre, then lays out a title, a home button, a countdown badge and three run
 * stats (candy, enemies and level) on that panel. Each text element carries an offset coloured
 * copy of itself. A coroutine then counts down once per second and leaves the game at zero, while
 * the home button leaves at once. The counter and the coroutine share the secondsLeft and counting
 * fields.
 */
using UnityEngine;
using System.Collections;

public class DeathUI : MonoBehaviour {
	public GUIElement underTotalCandySum;
	public GUIElement totalCandySum;
	public GUIElement underCandyCollectedSum;
	public GUIElement candyCollectedSum;
	public GUIElement baseImage;
	public GUIElement title;
	public GUIElement underTitle;
	public GUIElement image;
	public GUIElement playAgain;
	public GUIElement playAgainText;
	public GUIElement underPlayAgainTextText;
	public GUIElement home;
	public GUIElement homeText;
	public GUIElement underHomeText;
	public GUIElement totalCandy;
	public GUIElement underTotalCandy;
	public GUIElement candyCollected;
	public GUIElement underCandyCollected;
	public GUIElement countdown;
	public GUIElement count;
	public GameObject dimmer;
	
	int secondsLeft = 5;
	public bool counting = true;

	/// <summary>
	/// Returns the front text element with a second text element attached as its child at index 0,
	/// drawn in underColor and offset by (0.3, -0.4) in the parent's fixed-position units.
	/// SetUnderText and the anchor lines in OnDeath both reach the copy through GetChild(0).
	/// </summary>
	private GUIElement CreateTextWithUnderText(string text, float x, float y, float depth, Color color, Color underColor) {
		GUIElement textElement = GUI.CreateText(text, 0, 0, depth);
		textElement.textColor = color;
		textElement.textAnchor = TextAnchor.LowerLeft;
		textElement.SetFixedPosition(x, y);

		// The copy takes the front text only as it is at this moment, so callers run SetUnderText
		// after sizing and placement to copy it again.
		GUIElement underText = GUI.CreateText(textElement.text, 0, 0, 1);
		underText.SetParent(textElement);
		underText.transform.localScale = Vector3.one;
		underText.textColor = underColor;
		underText.textAnchor = TextAnchor.LowerLeft;
		underText.SetFixedPosition(0.3f, -0.4f);

		return textElement;
	}
	
	public void OnDeath() {
		Color orange = new Color(0.89803f, 0.41568f, 0.0196f);
		Color red = new Color(0.804f, 0.188f, 0.188f);

		dimmer = GUI.CreateDimmer(0.0f);

		baseImage = GUI.Create("death-next-level-screen-blank.png", "death-next-level-screen-blank.png", 0, 0, -10);
		baseImage.SetPosition(0.5f, 3f);
		// The panel starts at y = 3 and eases to the centre (0.5, 0.5) over 0.4 seconds.
		baseImage.TransitionTo(0.4f, new Vector2(0.5f, 0.5f), GUIElement.NO_DEPTH_CHANGE, Easing.Quintic.easeInOut);

		// The dimmer's depth is set 0.005 past the panel's depth, so its layering follows the
		// panel's.
		dimmer.transform.position = new Vector3(0, 0, baseImage.transform.position.z + 0.005f);

		image = GUI.Create("death-screen-image.png", "death-screen-image.png", 0, 0, -2);
		image.SetParent(baseImage);
		image.SetFixedPosition(-0.003f, 0.247f);

		title = CreateTextWithUnderText("DeathTitleString", 0, 0, -2, Color.white, orange);
		title.SetParent(baseImage);
		title.FitTextInside(image, 10, 1f, true);
		
		title.textAnchor = TextAnchor.MiddleCenter;
		// The copy has to use the same anchor as its parent, or it drifts away from the offset set
		// in CreateTextWithUnderText.
		title.transform.GetChild(0).GetComponent<GUIElement>().textAnchor = TextAnchor.MiddleCenter;
		
		title.SetFixedPosition(0f, 0.608f);

		SetUnderText(title);

		home = GUI.Create("level-complete-home-blank.png", "level-complete-home-depressed.png", 0, 0, -1);
		home.SetParent(baseImage);
		home.SetFixedPosition(0, -0.63f);
		home.scale = 1;

		// This leaves the game straight away. The countdown coroutine is not stopped here.
		home.onTouchUpInside += delegate(GUIElement sender) { leaveGame(); };

		homeText = CreateTextWithUnderText("homeButton", 0, 0, -2, Color.white, red);
		homeText.SetParent(home);
		homeText.SetFixedPosition(0, 0);
		homeText.textAnchor = TextAnchor.MiddleCenter;
		homeText.transform.GetChild(0).GetComponent<GUIElement>().textAnchor = TextAnchor.MiddleCenter;
		homeText.passthrough = true;
		homeText.FitTextInside(home, 20, 0.5f, true);

		SetUnderText(homeText);

		countdown = GUI.Create("countdown-circle.png", "countdown-circle.png", 0, 0, -1);
		countdown.SetParent(home);
		countdown.scale = 0.6f;
		countdown.SetColor((Color32)orange, 255);
		countdown.SetFixedPosition(0.356f, -0.072f);

		// This starting text is replaced on the first pass of Step, which runs in the same call
		// before any wait.
		count = GUI.CreateText("-1", 0, 0, -2);
		count.SetParent(home);
		count.scale = 1;
		count.SetFixedPosition(0.356f, -0.072f);

		/********** STATS *************/
		// Make containers for our text
		GUIElement candyContainer = GUI.CreateContainer(0, 0, 0);
		// These empty containers are only size references for FitTextInside: every label fits to
		// candyContainer and every number to valueContainer.
		candyContainer.SetFixedPosition(-0.0628f, -0.106f);
		candyContainer.scale = 7.22f;
		GUIElement valueContainer = GUI.CreateContainer(0, 0, 0);
		valueContainer.SetFixedPosition(0.3267f, -0.106f);
		valueContainer.scale = 2.1f;

		candyCollected = CreateTextWithUnderText("CandyCollected", -0.36f, -0.1f, -2, orange, Color.white);
		candyCollected.SetParent(baseImage);
		candyCollected.scale = 0.8f;
		candyCollected.SetFixedPosition(-0.36f, -0.1f);

		candyCollected.FitTextInside(candyContainer, 0, 0.5f, true);
		SetUnderText(candyCollected);

		GUIElement enemiesKillString = CreateTextWithUnderText("ENEMIES_KILLED", 0, 0, -2, orange, Color.white);
		enemiesKillString.SetParent(baseImage);
		enemiesKillString.scale = 0.8f;
		enemiesKillString.SetFixedPosition(-0.36f, -0.23f);

		enemiesKillString.FitTextInside(candyContainer, 0, 0.5f, true);
		SetUnderText(enemiesKillString);

		// Adding string.Empty turns the numeric run total into display text.
		candyCollectedSum = CreateTextWithUnderText(CandyCave.candyEarnedThisRun + string.Empty, 0, 0, -2, Color.white, orange);
		candyCollectedSum.SetParent(baseImage);
		candyCollectedSum.scale = 0.85f;
		candyCollectedSum.SetFixedPosition(0.24f, -0.1f);

		candyCollectedSum.FitTextInside(valueContainer, 0, 0.5f, true);
		SetUnderText(candyCollectedSum);
		
		GUIElement enemiesKilledSum = CreateTextWithUnderText(CandyCave.enemiesDefeatedThisRun + string.Empty, 0, 0, -2, Color.white, orange);
		enemiesKilledSum.SetParent(baseImage);
		enemiesKilledSum.scale = 0.85f;
		enemiesKilledSum.SetFixedPosition(0.24f, -0.23f);

		enemiesKilledSum.FitTextInside(valueContainer, 0, 0.5f, true);
		SetUnderText(enemiesKilledSum);

		GUIElement levelsCompleteText = CreateTextWithUnderText("LevelReached", 0, 0, -2, orange, Color.white);
		levelsCompleteText.SetParent(baseImage);
		levelsCompleteText.SetFixedPosition(-0.36f, -0.36f);
		levelsCompleteText.scale = 0.8f;

		levelsCompleteText.FitTextInside(candyContainer, 0, 0.5f, true);
		SetUnderText(levelsCompleteText);

		GUIElement levelsCompleteSum = CreateTextWithUnderText(CandyCave.world.level + string.Empty, 0, 0, -2, Color.white, orange);
		levelsCompleteSum.SetParent(baseImage);
		levelsCompleteSum.SetFixedPosition(-0.13f, -0.36f);
		levelsCompleteSum.scale = 0.85f;

		levelsCompleteSum.FitTextInside(valueContainer, 0, 0.5f, true);
		SetUnderText(levelsCompleteSum);

		CandyCave.PlayAudio("gameOverSound");

		StartCoroutine(Step());
	}

	/// <summary>
	/// Returns the current count and then lowers it by one. With secondsLeft at 5, successive calls
	/// return "5", "4", "3", "2" and "1". The next call clears counting and returns "0".
	/// </summary>
	public string counter()
	{
		string result = string.Empty;
		if (this.secondsLeft >= 1) {
			result = this.secondsLeft + string.Empty;
			this.secondsLeft--;
			return result;
		}
		this.counting = false;
		return "0";
	}
	
	/// <summary>
	/// The badge shows 5 at first and 1 after four seconds. At five seconds it shows 0 and counting
	/// goes false. After one more wait the loop ends, so leaveGame runs about six seconds after
	/// OnDeath.
	/// </summary>
	IEnumerator Step() {
		while(counting) {
			this.count.text = counter();
			yield return new WaitForSeconds(1f);
		}

		leaveGame();
	} //end Step()

	/// <summary>
	/// Destroys the dimmer and deactivates the panel along with every element parented under it.
	/// The countdown coroutine keeps running.
	/// </summary>
	public void hide() {
		Destroy(dimmer);
		baseImage.gameObject.SetActive(false);
	}

	public void leaveGame() {
		CandyCave.LeaveGame();
	}

	void Update () {
	
	}

	/// <summary>
	/// Copies the parent's current text into its copy again after sizing. Setting the copy's local
	/// scale to one makes it follow the parent's scale, so the shadow matches the parent's size.
	/// </summary>
	void SetUnderText(GUIElement text) {
		Transform underChild = text.transform.GetChild(0);
		
		if(underChild != null){
			GUIElement underText = underChild.GetComponent<GUIElement>();
			underText.SetText(text.text);
			underText.transform.localScale = Vector3.one;
		}
	}
} //end DeathUI
