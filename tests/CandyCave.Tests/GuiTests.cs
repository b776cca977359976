/*
 * Tests restart a scene through Game, step frames, tap elements at their screen centre, then read
 * back text, fill, scale, position and visibility. Elements are found by image name or, for the
 * top menu, through private fields read by reflection, so renaming those images or fields breaks
 * the tests. Runs such as 0.5 s after a tap give slides, fades and countdowns time to move before
 * state is checked.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The GUI: the loader's bar, the top menu, the home button, the death flow and the effects.
public class GuiTests
{
	/// <summary>
	/// Calls its action in LateUpdate, after the frame's Update calls, so a test can sample the GUI
	/// as it stands at the end of each stepped frame.
	/// </summary>
	class LateProbe : MonoBehaviour
	{
		public Action late;
		void LateUpdate() { late(); }
	}

	// The last-made live element showing that image.
	static GUIElement Find(string image)
	{
		// Returns null when no live element shows the image, so the loader probe simply records
		// nothing once the bar is gone.
		return Array.FindLast(Object.FindObjectsOfType<GUIElement>(), e => e.image == image);
	}

	static GUIElement Menu(string field)
	{
		InGameTopMenuUI menu = Object.FindObjectOfType<InGameTopMenuUI>();
		// A renamed field makes GetField return null, and the call then throws.
		return (GUIElement)typeof(InGameTopMenuUI).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(menu);
	}

	[Fact]
	public void LoaderBarFollowsTheLoadAndEndsAtOne()
	{
		Game.Start(0);
		// The bar rises over a few frames while the level loads, then the level replaces the loader.
		List<double> fills = new List<double>();
		new GameObject("probe").AddComponent<LateProbe>().late = delegate {
			GUIElement bar = Find("progress-bar.png");
			// Rounding to three places lets float fills compare exactly with the expected list.
			if (bar != null) fills.Add(Math.Round(bar.fill, 3));
		};
		Assert.True(Game.Until(() => Garden.instance != null, 1));
		// The bar rises 0.3 per frame and ends at 1 rather than 1.2, and no sample is taken once
		// the loader has been removed.
		Assert.Equal(new[] { 0.3, 0.6, 0.9, 1 }, fills);
		Assert.Null(Object.FindObjectOfType<GameLoader>());
	}

	[Fact]
	public void TopMenuCountersSettingsTogglesAndTutorialButton()
	{
		Game.StartCave();
		Assert.Equal(CandyCave.instance.identity.GetCandy() + "", Menu("candyText").text);
		Assert.Equal(CandyCave.instance.identity.GetGems() + "", Menu("gemText").text);
		Assert.Equal("1", Menu("topLevelText").text);
		Assert.Equal(CandyCave.instance.players.Count + "", Menu("topPlayerText").text);
		// Invoking the events directly shows that each counter redraws from its event's argument.
		CandyCave.onCandyChange.Invoke(17);
		CandyCave.onGemChange.Invoke(4);
		CandyCave.onLevelChange.Invoke(6);
		CandyCave.onPlayersChange.Invoke(3);
		Assert.Equal("17", Menu("candyText").text);
		Assert.Equal("4", Menu("gemText").text);
		Assert.Equal("6", Menu("topLevelText").text);
		Assert.Equal("3", Menu("topPlayerText").text);

		GUIElement settings = Menu("topSettingsBox"), sfx = Menu("sfxBtn"), music = Menu("musicBtn"), tut = Menu("tutBtn");
		Game.Tap(settings);
		// Tap already runs 0.1 s, and the extra 0.5 s lets the settings panel open; in the cave
		// the tutorial button stays hidden.
		Game.Run(0.5f);
		Assert.False(sfx.hidden);
		Assert.True(tut.hidden);
		Game.Tap(sfx);
		Assert.False(CandyCave.GetSFXSetting());
		Game.Tap(sfx);
		Assert.True(CandyCave.GetSFXSetting());
		// The level's track loops; music off stops it, and on again it fades in from silence.
		AudioSource track = MusicController.source;
		Assert.True(track.isPlaying && track.loop && track.volume == 1 && track.clip.name == "inGameMusic");
		Game.Tap(music);
		Assert.False(track.isPlaying);
		Game.Tap(music);
		// After the tap's 0.1 s the volume has begun rising from silence but is below half, and a
		// second later it is back at 1.
		Assert.InRange(track.volume, 0.01f, 0.5f);
		Game.Run(1);
		Assert.Equal(1, track.volume);
		Game.Tap(music);
		Assert.False(CandyCave.GetMusicSetting());
		// up - 2 is the frame count just before this tap; the restarted game waits until its own
		// frame count reaches that value before it taps.
		int up = Time.frameCount + 2;
		Game.Tap(settings);
		Game.Run(0.5f);
		Assert.True(sfx.hidden && music.hidden);

		// Scene 4 runs a tutorial, whose settings panel shows the tutorial button.
		Game.Start(4);
		Assert.True(Game.Until(() => CandyCave.connected, 10));
		// The new scene has its own menu, so the button is read again.
		tut = Menu("tutBtn");
		// The first tap after a reset comes up in the frame number of the last one before it.
		Assert.True(Game.Until(() => Time.frameCount == up - 2, 10));
		Game.Tap(Menu("topSettingsBox"));
		Game.Run(0.5f);
		Assert.False(tut.hidden);
		Game.Tap(tut);
		GUIElement ok = Find("okay-button.png");
		// The first child of the dialog holding the okay button carries its question.
		Assert.Equal("Leave the tutorial?", ok.transform.parent.GetChild(0).GetComponent<GUIElement>().text);
		Game.Tap(ok);
		Assert.True(Game.Until(() => Tutorial.GetCurrentTutorial() == null && Garden.instance != null, 1));
	}

	[Fact]
	public void HomeButtonSlidesThePopupAndOkLeaves()
	{
		Game.StartCave();
		InGameHomeButton home = Object.FindObjectOfType<InGameHomeButton>();
		// The popup's resting height, against which both slides are measured.
		float down = home.popup.position.y;
		Game.Tap(home.homeButton);
		Game.Run(1);
		// The popup rises 0.9 within a second and is checked to three decimals.
		Assert.Equal(down + 0.9f, home.popup.position.y, 3);
		Game.Tap(home.popupX);
		Game.Run(1);
		Assert.Equal(down, home.popup.position.y, 3);
		Game.Tap(home.homeButton);
		Game.Run(1);
		// The old Garden is kept so the test can see it compare equal to null after leaving, while
		// a new one exists.
		Garden garden = Garden.instance;
		// The new scene's second CandyCave and CandyCaveNet go without running (no Error line).
		Assert.DoesNotContain("Error", Game.Output(() => { Game.Tap(home.ok); Game.Run(0.2f); }));
		Assert.True(garden == null && Garden.instance != null);
	}

	[Fact]
	public void DeathSaveMeThenBankThenDeathScreen()
	{
		Game.StartCave();
		// One gem pays for exactly one save.
		CandyCave.instance.identity.gems = 1;
		CandyCave.mainPlayer.DeliverDamage(100, Vector3.zero);
		GUIElement saveme = Find("saveme-blank.png");
		// The third child is the countdown; it starts at 3 and loses one per second.
		GUIElement counter = saveme.transform.GetChild(2).GetComponent<GUIElement>();
		Assert.Equal("3", counter.text);
		Game.Run(1);
		Assert.Equal("2", counter.text);
		Game.Tap(saveme);
		Assert.False(CandyCave.mainPlayer.IsDead());
		Assert.Equal(0, CandyCave.instance.identity.gems);
		Assert.False(BankUI.instance.premiumBankIsOpen);
		// The player was revived, so after four seconds no death screen has been built.
		Game.Run(4);
		DeathUI death = Object.FindObjectOfType<DeathUI>();
		Assert.Null(death.baseImage);

		// No gem: the bank opens and stays open until closed; nothing is bought.
		CandyCave.mainPlayer.DeliverDamage(100, Vector3.zero);
		Game.Run(0.6f);
		Game.Tap(Find("saveme-blank.png"));
		// With no gem left, the tap opens the bank instead of reviving.
		Assert.True(BankUI.instance.premiumBankIsOpen);
		Game.Run(5);
		Assert.True(BankUI.instance.premiumBankIsOpen);
		// While the bank is open the death screen stays away, even five seconds on.
		Assert.Null(death.baseImage);
		Game.Tap(Find("x.png"));
		// Candy and defeats added after the bank closes still show on the death screen as 17 and
		// 23.
		CandyCave.EarnCandy(17);
		CandyCave.AddToEnemyDefeatedStat(23);
		Assert.True(Game.Until(() => death.baseImage != null, 4));
		Assert.True(CandyCave.mainPlayer.IsDead());
		Assert.Equal(0, CandyCave.instance.identity.gems);
		List<string> texts = new List<string>();
		foreach (Transform t in death.baseImage.transform)
		{
			texts.Add(t.GetComponent<GUIElement>().text);
		}
		// The null entries are children without text, and the order of the children is fixed.
		Assert.Equal(new[] { null, "Game Over", null, "Candy Collected", "Enemies Defeated", "17", "23", "Level Reached", "1" }, texts);
		Assert.Equal("5", death.count.text);
		Game.Run(4.9f);
		Assert.Equal("1", death.count.text);
		// The screen counts down from 5, shows 1 after 4.9 s, and is gone within a further 1.2 s.
		Assert.True(Game.Until(() => death == null, 1.2f));

		// The death screen's home button leaves at once.
		Assert.True(Game.Until(() => CandyCave.connected, 10));
		CandyCave.mainPlayer.DeliverDamage(100, Vector3.zero);
		death = Object.FindObjectOfType<DeathUI>();
		Assert.True(Game.Until(() => death.baseImage != null, 4));
		Game.Run(0.5f);
		Game.Tap(death.home);
		// The home button removes the screen within the tap's own 0.1 s run.
		Assert.True(death == null);
	}

	[Fact]
	public void EffectsEndAtTheirEndAndCallOnComplete()
	{
		Game.StartCave();
		int done = 0;
		Action count = delegate { done++; };
		GUIElement[] e = new GUIElement[7];
		for (int i = 0; i < e.Length; i++)
		{
			e[i] = GUI.Create("square.png", "square.png", 0.5f, 0.5f, 0);
		}
		GUIElementEffects.BounceScaleUp(e[0], 2, 1.5f, 0.4f, count);
		GUIElementEffects.BounceScaleUpDown(e[1], 2, 0.5f, 1.2f, 0.4f, count);
		GUIElementEffects.ScaleUpShrink(e[2], 2, 0.4f, count);
		GUIElementEffects.Shrink(e[3], 0.4f, count);
		GUIElementEffects.BounceVertical(e[4], 0.1f, 0.4f, count);
		GUIElementEffects.BounceHorizontal(e[5], 0.1f, 0.4f, count);
		// TransitionToWithOvershoot goes 0.05 beyond the target in x before settling on it.
		GUIElementEffects.TransitionToWithOvershoot(e[6], 0.4f, new Vector2(0.2f, 0.3f), new Vector2(0.05f, 0), GUIElement.NO_DEPTH_CHANGE, count);
		// Half a second covers each 0.4 s effect, so each callback should have run once.
		Game.Run(0.5f);
		Assert.Equal(7, done);
		// Exact equality means each effect must land on its end value, and the shrinking ones end
		// at 0.0001, not zero.
		Assert.Equal(new[] { 1.5f, 1.2f, 0.0001f, 0.0001f }, new[] { e[0].scale, e[1].scale, e[2].scale, e[3].scale });
		Assert.Equal(new Vector2(0.5f, 0.5f), e[4].position);
		Assert.Equal(new Vector2(0.5f, 0.5f), e[5].position);
		Assert.Equal(new Vector2(0.2f, 0.3f), e[6].position);
	}
}
