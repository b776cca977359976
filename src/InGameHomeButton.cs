/*
 * Adds an in-game home button under the inventory UI, plus a popup that slides in to ask before
 * leaving the level. Start builds every element one frame after the component starts and needs an
 * InventoryUI on the same GameObject, whose openConstant sets how far the popup moves.
 * OpenHomePage and CloseHomePage share the moving flag, which is true while the popup is idle, so
 * a tap during a slide is ignored. Confirming with the ok button loads scene index 1.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class InGameHomeButton : MonoBehaviour {

    public GUIElement homeFiller;
    public GUIElement homeHolder;
	public GUIElement homeButton;
	
	public GUIElement popup;
	public GUIElement popupX;
	public GUIElement ok;
	public GUIElement homeText;

	public GUIElement levelFiller;
	public GUIElement level;

    public InventoryUI inventory;

	public bool on;
	/// <summary>
	/// Named moving, but it is true when no popup slide is running. Each slide sets it false, and
	/// the slide's completion callback sets it back.
	/// </summary>
	bool moving = true;

	IEnumerator Start()
	{
			// Everything below runs only after one frame has passed.
			yield return null;

	        inventory = GetComponent<InventoryUI>();
        
	        homeFiller = GUI.Create("square.png", "square.png", 0,0.5f,1);
	        homeFiller.SetParent(inventory.invParent);
	        homeFiller.hidden = true;
			homeFiller.passthrough = true;

	        homeHolder = GUI.Create("home-button-base.png", "home-button-base.png",0,0, 3);
	        homeHolder.SetParent(homeFiller);
	        // Placed half its width right of the hidden filler anchor and two of its own heights
	        // below it.
	        homeHolder.SetFixedPosition(homeHolder.fixedWidth/2, -homeHolder.fixedHeight*2);
	        
	        homeButton = GUI.Create("home-icon.png", "home-icon-depressed.png", 0,0, -1);
	        homeButton.SetParent(homeHolder);
	        homeButton.SetFixedPosition(.012f,0f);
	        homeButton.onTouchUpInside+=OpenHomePage;
			
			// stuff for popup
			popup = GUI.Create("box-girl-blank.png", "box-girl-blank.png",0,0, 3);
			popup.SetPosition(.5f,-0.4f);

			popupX = GUI.Create("x.png", "x-depressed.png",0,0, -1);
            popupX.SetParent(popup);
            popupX.SetFixedPosition(.47f,0.13f);
	        popupX.onTouchUpInside+=(GUIElement sender) =>{CloseHomePage(sender);};

			ok = GUI.Create("okay-button.png","okay-button-depressed.png",0,0,-1);
            ok.SetParent(popup);
            ok.SetFixedPosition(.1f,-0.23f);
	        ok.onTouchUpInside+=(GUIElement sender) =>{leaveGame(sender);};

			homeText = GUI.CreateText("homeButton",0,0, -1);
			homeText.SetParent(popup);
			homeText.scale = 0.9f;
			homeText.SetFixedPosition(.18f,-0.01f);

			levelFiller = GUI.Create("item-pinata-icon.png", "item-pinata-icon.png",0,0, 1);
			levelFiller.SetPosition(1f,0.2f);
			levelFiller.hidden = true;
			levelFiller.passthrough = true;

			level = GUI.Create("inventory-button-base.png", "inventory-button-base.png",0,0, 1);
			level.SetParent(levelFiller);
			level.SetFixedPosition(-.105f,0.1f);
	}

	public void OpenHomePage(GUIElement sender)
	{
		if (moving && !on) {
			moving = false;
			// Moves up by three times openConstant. CloseHomePage moves down by the same amount,
			// so one open followed by one close puts the popup back where it started.
			popup.TransitionTo(1, popup.position+Vector2.up* inventory.openConstant*3, GUIElement.NO_DEPTH_CHANGE, Easing.Quintic.easeInOut,  (GUIElement self)=>{moving = true;}); 
			on = true;
		}
	}

	public void CloseHomePage (GUIElement sender)
	{	
		if (moving) {
			moving = false;
			popup.TransitionTo(1, popup.position-Vector2.up* inventory.openConstant*3, GUIElement.NO_DEPTH_CHANGE, Easing.Quintic.easeInOut, (GUIElement self)=>{moving = true;}); 
			on = false;
		}
	}

	public void leaveGame(GUIElement sender){
        Application.LoadLevel(1);
	}
}
