/*
 * Builds the in-game top bar: candy and gem counts, a level counter, a player counter, and a
 * settings button that unfolds a small panel of sound, music and tutorial buttons. Start waits one
 * frame, lays every element out against hidden anchors, and subscribes to CandyCave change events
 * so the labels follow the game's values. OpenSettings and CloseSettings animate the panel.
 * settingsOpen flips only when the panel box finishes moving, while settingsMoving stays true for
 * the whole animation; other code can read it through IsSettingsMoving.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class InGameTopMenuUI : MonoBehaviour {


	GUIElement topCandyBox;
	GUIElement topLevelBox;
	GUIElement topPlayerBox;
	GUIElement topSettingsBox;
    GUIElement topParent;
    GUIElement candyText, gemText;
	GUIElement topLevelText;
	GUIElement topPlayerText;

	//An object to parent settings to this is because otherwise the hitbox is all over the place.
	GUIElement settingsParent;
	GUIElement settingsBox;
	GUIElement sfxBtn;
	GUIElement musicBtn;
	GUIElement tutBtn;

	bool settingsOpen;
	bool settingsMoving;

	IEnumerator Start () {
	    yield return null;
        // These are hidden anchors: topParent sits at horizontal 0.5, with leftParent and
        // rightParent at 0 and 1 under it. Elements on each side are placed by offsets from that
        // side's anchor.
        topParent = GUI.Create("square.png", "square.png", 0.5f, 0, 10);

        GUIElement leftParent = GUI.Create("square.png", "square.png", 0, 0.5f, -100);
        GUIElement rightParent = GUI.Create("square.png", "square.png", 1, 0.5f, -100);
        leftParent.SetParent(topParent);
        rightParent.SetParent(topParent);
        topParent.hidden = rightParent.hidden = leftParent.hidden = true;
   
		topCandyBox = GUI.Create("top-bar.png", "top-bar.png", 0, 0, 0);
		
		topCandyBox.SetParent(topParent);
        topCandyBox.SetFixedPosition(-.01f,-topCandyBox.fixedHeight*.5f);
        topCandyBox.scale = 0.85f;

		candyText = GUI.CreateText(CandyCave.instance.identity.GetCandy() + "");
		candyText.scale = 0.7f;
        candyText.SetParent(topCandyBox);
		candyText.FitTextInside(topCandyBox, 115, 0.2f);
		candyText.SetFixedPosition(.12f,0);
		
		gemText = GUI.CreateText(CandyCave.instance.identity.GetGems() + "");
		gemText.scale = 0.7f;
		gemText.FitTextInside(topCandyBox, 115, 0.2f);
        gemText.SetParent(topCandyBox);

        gemText.SetFixedPosition(-.28f,0);
		gemText.textAnchor = candyText.textAnchor = TextAnchor.MiddleLeft;
	
		topLevelBox = GUI.Create("level-counter-cave.png", "level-counter-cave.png", 0,0, -2);
	    topLevelBox.SetParent(rightParent);
        topLevelBox.scale = 1.1f;
		// Offset left from the right anchor by half its width plus 0.03, and set 0.02 below the
		// candy bar's height.
		topLevelBox.SetFixedPosition(-topLevelBox.fixedWidth*.5f-.03f, topCandyBox.fixedPosition.y-.02f);
		

		topLevelText = GUI.CreateText("");
		topLevelText.scale = 0.7f;
		topLevelText.FitTextInside(topLevelBox, 20, 0.5f);
        topLevelText.SetParent(topLevelBox);
		topLevelText.SetFixedPosition(0,-0.05f);
		
		topPlayerBox = GUI.Create("player-counter.png", "player-counter.png", 0,0);
        topPlayerBox.SetParent(rightParent);
        topPlayerBox.SetFixedPosition(topLevelBox.position.x, topCandyBox.fixedPosition.y-topPlayerBox.fixedHeight*0.8f);
        topPlayerBox.scale = 0.6f;

		topPlayerText = GUI.CreateText(CandyCave.instance.players.Count+"");
        topPlayerText.SetParent(topPlayerBox);
		topPlayerText.FitTextInside(topPlayerBox, 45, 0.5f);
		topPlayerText.SetFixedPosition(.062f,0);
		topPlayerText.scale = 1.5f;

		topSettingsBox = GUI.Create("settings-button.png", "setting-button.png", 0, 0);
		topSettingsBox.SetParent(leftParent);

		topSettingsBox.SetFixedPosition(topSettingsBox.fixedWidth*.5f + .01f, topCandyBox.fixedPosition.y);
		topSettingsBox.scale = 0.9f;
		
		// While a slide is running, settingsOpen still holds the state from before the slide
		// began, so a tap picks the action from that state.
		topSettingsBox.onTouchUpInside += (GUIElement sender)=>{if(settingsOpen){ CloseSettings(); return;} OpenSettings();};

		settingsParent = GUI.CreateContainer(0, 0, 10);
        settingsParent.SetParent(leftParent);
		settingsParent.SetFixedPosition(topSettingsBox.fixedPosition.x,topSettingsBox.fixedPosition.y);

		settingsBox = GUI.Create("square.png", "square.png", 0,0,0);
        GUIElement settingsBoxShape = GUI.Create("buy-bucket.png", "buy-bucket.png", 0,0,0);
		settingsBoxShape.SetParent(settingsBox);
		settingsBoxShape.SetFixedPosition(0,0);
		// With a tutorial running, the panel holds a third button. The shape is squashed here to
		// 0.7143 of its height, and OpenSettings scales the box to 0.7 instead of 0.5.
		if(Tutorial.GetCurrentTutorial() != null)
			settingsBoxShape.transform.localScale = new Vector3(1f, .7143f, 1);
		
		settingsBox.SetParent(settingsParent);
        settingsBox.hidden = true;
		// The panel starts collapsed: rotated a quarter turn, at scale 0 and at the parent's
		// origin. The buttons also wait there, hidden, until OpenSettings moves them out.
		settingsBox.transform.localRotation = Quaternion.Euler(0,0,90);
		settingsBox.scale = 0;
        settingsBox.SetFixedPosition(0,0);

		sfxBtn = GUI.CreateToggle("sound-button.png", "sound-button.png","sound-button-off.png", 0, 0, -2);
        sfxBtn.SetParent(settingsParent);
		sfxBtn.SetFixedPosition(0,0);
        sfxBtn.hidden = true;
		// The toggle state is kept as the inverse of the setting, as the starting
		// SetToggleState(!GetSFXSetting()) shows. The handler therefore inverts it again when
		// writing the setting.
		sfxBtn.onTouchUpInside += (sender)=>{CandyCave.SetSound(!sender.GetToggleState());};
		sfxBtn.SetToggleState(!CandyCave.GetSFXSetting());

		musicBtn = GUI.CreateToggle("music-button.png", "music-button.png","music-button-off.png");
        musicBtn.SetParent(settingsParent);
		musicBtn.SetFixedPosition(0,0);
		musicBtn.scale = sfxBtn.scale = 0.8f;
        musicBtn.hidden = true;
		musicBtn.onTouchUpInside += (sender)=>{CandyCave.SetMusic(!sender.GetToggleState());};
		musicBtn.SetToggleState(!CandyCave.GetMusicSetting());

		tutBtn = GUI.Create("tutorial-button.png", "tutorial-button.png");
        tutBtn.SetParent(settingsParent);
		tutBtn.SetFixedPosition(0,0);
		tutBtn.scale = 0;
        tutBtn.hidden = true;
		tutBtn.onTouchUpInside += (sender)=>{
			// Passes true to LoadingTutorial when no tutorial is current and false when one is.
			if(Tutorial.GetCurrentTutorial() == null){ 
				CandyCave.popUp.LoadingTutorial(true, 0.5f, -100f, null);
			}
			else{
				CandyCave.popUp.LoadingTutorial(false, 0.5f, -100f, null);
			}
		};

		CandyCave.onGemChange.AddListener((int numGems)=>{
			gemText.text = numGems + "";
			gemText.FitTextInside(topCandyBox, 10, 0.5f, true);
		});
		
		CandyCave.onCandyChange.AddListener((int numCandy)=>{
			candyText.text = numCandy + "";
			candyText.FitTextInside(topCandyBox, 10, 0.5f, true);
		});

		CandyCave.onPlayersChange.AddListener((int numPlayers)=>{
			// Updates only when the shown number differs, so repeated events with the same count
			// do not restart the pop.
			if(!topPlayerText.text.Equals(numPlayers + "")){
				topPlayerText.text = numPlayers + "";
				topPlayerText.FitTextInside(topPlayerBox, 15, 0.5f, false);
				
				// Keeps the scale left after FitTextInside, so the pop grows to 2.4 over 0.3 s and
				// then shrinks back to that scale over 0.2 s.
				float tempScale = topPlayerText.scale;
				topPlayerText.ScaleTo(0.3f, 2.4f, Easing.Quintic.easeOut, (GUIElement self) => {
					self.ScaleTo(0.2f, tempScale, Easing.Quintic.easeIn);
				});
			}
		});

		CandyCave.onLevelChange.AddListener((int level)=>{
			topLevelText.text = level + "";
			topLevelText.FitTextInside(topLevelBox, 20, 0.5f, false);
		});

	}
	
	void Update () {
	    
	}
	
	void OpenSettings(float speed = .4f){

		settingsMoving = true;

		musicBtn.hidden = false;
		sfxBtn.hidden = false;
			
		// The buttons slide down from the panel origin, music to -0.3 and sound to -0.14. Every
		// animation here uses the same speed, so they all finish together.
		musicBtn.TransitionTo(speed, new Vector2(0,-.3f), GUIElement.NO_DEPTH_CHANGE, Easing.Quintic.easeInOut, null); 
		sfxBtn.TransitionTo(speed, new Vector2(0,-.14f), GUIElement.NO_DEPTH_CHANGE, Easing.Quintic.easeInOut, null); 
		
		if(Tutorial.GetCurrentTutorial() != null)
		{
			tutBtn.hidden = false;
			
			settingsBox.ScaleTo(speed, .7f, Easing.Quintic.easeInOut, null); 
			// Only this transition's callback marks the panel as open and idle. Every other
			// animation started here has the same duration and no callback.
			settingsBox.TransitionTo(speed, new Vector2(0,-.28f), GUIElement.NO_DEPTH_CHANGE, Easing.Quintic.easeInOut, (GUIElement self)=>{settingsOpen = true; settingsMoving = false;}); 

			tutBtn.TransitionTo(speed, new Vector2(0,-.46f), GUIElement.NO_DEPTH_CHANGE, Easing.Quintic.easeInOut, null); 
			tutBtn.ScaleTo(speed, .8f, Easing.Quintic.easeInOut, null); 
		}
		else
		{
			settingsBox.ScaleTo(speed, 0.5f, Easing.Quintic.easeInOut, null); 
			settingsBox.TransitionTo(speed, new Vector2(0,-.2f), GUIElement.NO_DEPTH_CHANGE, Easing.Quintic.easeInOut, (GUIElement self)=>{settingsOpen = true; settingsMoving = false;}); 
		}
			
		sfxBtn.ScaleTo(speed,.8f, Easing.Quintic.easeInOut, null);
		musicBtn.ScaleTo(speed, .8f, Easing.Quintic.easeInOut, null); 
	}

	void CloseSettings(float speed = .4f){
		
		settingsMoving = true;

		musicBtn.TransitionTo(speed, Vector2.zero, GUIElement.NO_DEPTH_CHANGE, Easing.Quintic.easeInOut, null); 
		sfxBtn.TransitionTo(speed, Vector2.zero, GUIElement.NO_DEPTH_CHANGE, Easing.Quintic.easeInOut, null); 
	
		settingsBox.ScaleTo(speed, 0.0f, Easing.Quintic.easeInOut, null); 
		sfxBtn.ScaleTo(speed,0, Easing.Quintic.easeInOut, null);
		musicBtn.ScaleTo(speed, 0, Easing.Quintic.easeInOut, null); 
			
		// The tutorial button is animated back only if it was moved or scaled, which happens when
		// the panel was opened with a tutorial running.
		if(tutBtn.position.y != 0 || tutBtn.scale > 0)
		{

			tutBtn.TransitionTo(speed, Vector2.zero, GUIElement.NO_DEPTH_CHANGE, Easing.Quintic.easeInOut, null); 
			tutBtn.ScaleTo(speed, 0, Easing.Quintic.easeInOut, null); 
		}

		// At the end the buttons are hidden again and both flags are cleared, returning to the
		// collapsed state Start set up.
		settingsBox.TransitionTo(speed, Vector2.zero, GUIElement.NO_DEPTH_CHANGE, Easing.Quintic.easeInOut, (GUIElement self)=>{ musicBtn.hidden = true; sfxBtn.hidden = true; tutBtn.hidden = true; settingsOpen = false; settingsMoving = false;});
	}
	
	public bool IsSettingsMoving()
	{
		return settingsMoving;
	}
}
