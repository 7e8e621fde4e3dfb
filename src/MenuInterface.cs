/*
 * Drives a slide-out player menu in a Unity scene: four page buttons (Rank, Achievements, Stats,
 * About), a panel that unfolds under them, a screen fader, and a player status bar. Start looks up
 * the scene objects by name, hides the other team's themed art, fills in the player data and parks
 * the menu offscreen. Opening and closing run staggered iTween moves whose start and complete
 * callbacks, invoked by method name on this object, trigger the panel unfold, the sounds and the
 * final hiding of the buttons. Rank and progress come from the experience value stored in
 * PlayerPrefs, which purchases raise and OnRefreshPlayerData turns into text, bars and rank
 * sprites. Other scripts feed the rankings, match stats and purchase results in through the public
 * methods.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;
using System.Text.RegularExpressions;

public class MenuInterface : MonoBehaviour
{

	/// <summary>
	/// Team read from PlayerPrefs in Start (default 1); values 1 and 2 choose which team's art is
	/// hidden, and it is passed on to every info balloon.
	/// </summary>
	private int iTeam;
	
	/// <summary>
	/// True while the menu is open or opening; SetActiveMenuButtons only acts when its argument
	/// matches this flag.
	/// </summary>
	private bool bMenu;
	
	/// <summary>
	/// Open page: 0 Rank, 1 Achievements, 2 Stats, 3 About; OnClosePanel uses it to choose where
	/// the selector returns.
	/// </summary>
	private int iMenu;

	/// <summary>
	/// Gate for the three EXP pack buttons, so a second press does nothing until OnGetExpPack has
	/// issued its purchase call.
	/// </summary>
	private bool bExpButtonsActive;

	private GameObject RankGroup;

	private GameObject AchievementsGroup;

	private GameObject StatsGroup;

	private GameObject AboutGroup;

	private GameObject PanelGroup;

	private GameObject PanelPlayerGroup;
															
	private GameObject PanelAchievementsGroup;

	private GameObject PanelStatsGroup;
	
	private GameObject PanelAboutGroup;

	private GameObject MenuSelectorGroup;

	private GameObject StatusBar;

	private GameObject OpenInterfaceTargets;

	private GameObject CloseInterfaceTargets;

	private Image RankBackgroundImage;

	private Image FaderImage;

	/// <summary>
	/// Rank icons indexed by floor(rank / 5) clamped to 0..9, so the folder must hold at least ten
	/// sprites.
	/// </summary>
	private Sprite[] RankSprites;
	
	void Start()
	{

		bMenu = false;
		iMenu = 0;
		bExpButtonsActive = true;
		
		// A missing key gives team 1; any value other than 1 or 2 leaves both teams' art visible.
		iTeam = PlayerPrefs.GetInt("team", 1);
		
		// GameObject.Find only returns active objects, so every lookup here has to happen before
		// OnSetPanels at the end of Start deactivates the groups.
		if(iTeam == 1)
		{
			GameObject.Find("Tank2RankGroup").SetActive(false);
			GameObject.Find("AchievementsTank2Background").SetActive(false);
			GameObject.Find("StatsTank2Background").SetActive(false);
			GameObject.Find("AboutTank2Background").SetActive(false);
			GameObject.Find("PanelTank2Background").SetActive(false);
			GameObject.Find("MenuSelectorTank2Image").SetActive(false);
			GameObject.Find("PanelCloseTeam2Image").SetActive(false);
		}else if(iTeam == 2)
		{
			GameObject.Find("Tank1RankGroup").SetActive(false);
			GameObject.Find("AchievementsTank1Background").SetActive(false);
			GameObject.Find("StatsTank1Background").SetActive(false);
			GameObject.Find("AboutTank1Background").SetActive(false);
			GameObject.Find("PanelTank1Background").SetActive(false);
			GameObject.Find("MenuSelectorTank1Image").SetActive(false);
			GameObject.Find("PanelCloseTeam1Image").SetActive(false);
		}

		RankGroup = GameObject.Find("RankGroup");
		AchievementsGroup = GameObject.Find("AchievementsGroup");
		StatsGroup = GameObject.Find("StatsGroup");
		AboutGroup = GameObject.Find("AboutGroup");

		PanelGroup = GameObject.Find("PanelGroup");
		PanelPlayerGroup = GameObject.Find("PanelPlayerGroup");
		// The lookup string has to match the scene object's name character for character.
		PanelAchievementsGroup = GameObject.Find("PanelAcheivementsGroup");
		PanelStatsGroup = GameObject.Find("PanelStatsGroup");
		PanelAboutGroup = GameObject.Find("PanelAboutGroup");

		MenuSelectorGroup = GameObject.Find("MenuSelectorGroup");

		StatusBar = GameObject.Find("StatusBar");

		RankBackgroundImage = GameObject.Find("RankBackground").GetComponent<Image>();

		RankSprites = Resources.LoadAll<Sprite>("Textures/Ranks01");

		FaderImage = GameObject.Find("FaderImage").GetComponent<Image>();
		
		iTween.Init(RankGroup);
		iTween.Init(AchievementsGroup);
		iTween.Init(StatsGroup);
		iTween.Init(AboutGroup);
		iTween.Init(PanelGroup);
		iTween.Init(MenuSelectorGroup);

		OpenInterfaceTargets = GameObject.Find("OpenInterfaceTargets");
		CloseInterfaceTargets = GameObject.Find("CloseInterfaceTargets");

		Achievements.instance.OnRefreshList();

		// Started by name, so it takes a single argument; the pulse runs for as long as the text
		// object stays active.
		StartCoroutine("OnShine", PanelPlayerGroup.transform.Find("VotingPowerText").GetComponent<Text>());

		// Old rank 0 fills in the display without reporting any level achievements.
		OnRefreshPlayerData(0);
		// Must run last: it deactivates the button groups and interface targets that were found
		// above.
		OnSetPanels();

	}

	private void OnSetPanels()
	{

		// Starts with bMenu false, so the state false matches the flag and the buttons, selector
		// and targets are deactivated.
		SetActivePanelGroup(false);
		SetActiveMenuButtons(false);

	}

	/// <summary>
	/// Shows the panel by moving it under MenuGroup at sibling index 1 and hides it by moving it
	/// under OffscreenUI, instead of toggling its active state.
	/// </summary>
	public void SetActivePanelGroup( bool state )
	{
		
		if(state == true)
		{
			
			PanelGroup.transform.SetParent(GameObject.Find("MenuGroup").transform);
			PanelGroup.transform.SetSiblingIndex(1);
			
		}else
		{
			
			PanelGroup.transform.SetParent(GameObject.Find("OffscreenUI").transform);
			
		}
		
	}

	/// <summary>
	/// Only acts when the state agrees with bMenu. This lets a close animation's completion
	/// callback hide the buttons only if the menu was not reopened in the meantime. RankGroup
	/// itself is never deactivated here, only its tweens are stopped.
	/// </summary>
	private void SetActiveMenuButtons( bool state )
	{

		if(bMenu == state)
		{

			iTween.Stop(RankGroup);
			iTween.Stop(AchievementsGroup);
			iTween.Stop(StatsGroup);
			iTween.Stop(AboutGroup);

			AchievementsGroup.SetActive(state);
			StatsGroup.SetActive(state);
			AboutGroup.SetActive(state);
			MenuSelectorGroup.SetActive(state);
			OpenInterfaceTargets.SetActive(state);
			CloseInterfaceTargets.SetActive(state);

		}

	}

	public void OnOpenMenuButtonPressed()
	{

		// Set before SetActiveMenuButtons(true), otherwise the flag check would skip the
		// activation.
		bMenu = true;

		// This also reactivates OpenInterfaceTargets and CloseInterfaceTargets, which must be
		// active before GameObject.Find can locate the target positions looked up below.
		SetActiveMenuButtons(true);

		// The fader rises to 75% opacity over 0.25 s after a 0.25 s delay.
		StartCoroutine(OnFadeImage(FaderImage, 0.75f, 0.25f, 0.25f));

		// Opening always lands on the Rank page: the player panel sits at x 0 and the other pages
		// are pushed to x 200.
		iMenu = 0;

		PanelPlayerGroup.transform.localPosition = new Vector3(0f, 0f, 0f);
		PanelAchievementsGroup.transform.localPosition = new Vector3(200f, 0f, 0f);
		PanelStatsGroup.transform.localPosition = new Vector3(200f, 0f, 0f);
		PanelAboutGroup.transform.localPosition = new Vector3(200f, 0f, 0f);

		// The buttons slide in with delays 0.2, 0.25, 0.3 and 0.35 s. Only this first tween
		// carries callbacks, and iTween calls them by method name on this object, so renaming
		// OnMenuSlideStarted or OnMenuSlideFinished breaks them.
		iTween.MoveTo(RankGroup, iTween.Hash(
			"delay", 0.2f, 
			"position", GameObject.Find("OpenMenu1Target").transform.localPosition, 
			"islocal", true, 
			"easetype", iTween.EaseType.easeOutQuart, 
			"time", 0.25f,
			"onstart", "OnMenuSlideStarted",
			"onstarttarget", gameObject,
			"oncomplete", "OnMenuSlideFinished",
			"oncompletetarget", gameObject
			));

		iTween.MoveTo(AchievementsGroup, iTween.Hash(
			"delay", 0.25f, 
			"position", GameObject.Find("OpenMenu2Target").transform.localPosition, 
			"islocal", true, 
			"easetype", iTween.EaseType.easeOutQuart, 
			"time", 0.25f
			));

		iTween.MoveTo(StatsGroup, iTween.Hash(
			"delay", 0.3f, 
			"position", GameObject.Find("OpenMenu3Target").transform.localPosition, 
			"islocal", true, 
			"easetype", iTween.EaseType.easeOutQuart, 
			"time", 0.25f
			));

		iTween.MoveTo(AboutGroup, iTween.Hash(
			"delay", 0.35f, 
			"position", GameObject.Find("OpenMenu4Target").transform.localPosition, 
			"islocal", true, 
			"easetype", iTween.EaseType.easeOutQuart, 
			"time", 0.25f
			));

	}

	/// <summary>
	/// Runs when RankGroup arrives, about 0.45 s after the open press. It then unfolds the panel
	/// and checks the player name after a further 0.5 s.
	/// </summary>
	private void OnMenuSlideFinished()
	{

		OnOpenPanel();
		StartCoroutine("CheckPlayerName", 0.5f);

	}

	private void OnMenuSlideStarted()
	{

		SoundManager.instance.PlaySlide1();

	}

	public void OnCloseMenuPressed()
	{

		// Flashes the close button, plays the click, then sends CloseMenuButtonPressed to the
		// object named Menu before starting the shared close sequence.
		StartCoroutine("OnEnlightImage", PanelGroup.transform.Find("PanelCloseGroup").GetComponentInChildren<Image>());

		SoundManager.instance.PlayClick1();

		GameObject.Find("Menu").SendMessage("CloseMenuButtonPressed");

		OnCloseMenu();

	}

	public void OnCloseMenu()
	{

		// Cleared first so a later OnMenuUnslideFinished is allowed to deactivate the buttons.
		bMenu = false;

		// The panel collapses starting 0.3 s in, ahead of the buttons, which leave between 0.5 and
		// 0.65 s.
		StartCoroutine("OnClosePanel");

		// Buttons leave in reverse order, About first at 0.5 s and Rank last at 0.65 s, so the
		// completion callback sits on RankGroup, the last to arrive.
		iTween.MoveTo(RankGroup, iTween.Hash(
			"delay", 0.65f, 
			"position", GameObject.Find("CloseMenu1Target").transform.localPosition, 
			"islocal", true, 
			"easetype", iTween.EaseType.easeOutQuart, 
			"time", 0.25f,
			"oncomplete", "OnMenuUnslideFinished",
			"oncompletetarget", gameObject
			));
		
		iTween.MoveTo(AchievementsGroup, iTween.Hash(
			"delay", 0.6f, 
			"position", GameObject.Find("CloseMenu2Target").transform.localPosition, 
			"islocal", true, 
			"easetype", iTween.EaseType.easeOutQuart, 
			"time", 0.25f
			));
		
		iTween.MoveTo(StatsGroup, iTween.Hash(
			"delay", 0.55f, 
			"position", GameObject.Find("CloseMenu3Target").transform.localPosition, 
			"islocal", true, 
			"easetype", iTween.EaseType.easeOutQuart, 
			"time", 0.25f
			));
		
		// The slide sound is attached to the first button to move, About.
		iTween.MoveTo(AboutGroup, iTween.Hash(
			"delay", 0.5f, 
			"position", GameObject.Find("CloseMenu4Target").transform.localPosition, 
			"islocal", true, 
			"easetype", iTween.EaseType.easeOutQuart, 
			"time", 0.25f,
			"onstart", "OnMenuUnslideStarted",
			"onstarttarget", gameObject
			));

		// The fader clears over 0.25 s after 0.75 s, roughly when the buttons have finished
		// leaving.
		StartCoroutine(OnFadeImage(FaderImage, 0f, 0.25f, 0.75f));
		
	}

	/// <summary>
	/// Deactivates the buttons only if bMenu is still false, that is, the menu was not reopened
	/// during the close animation.
	/// </summary>
	private void OnMenuUnslideFinished()
	{

		SetActiveMenuButtons(false);

	}

	private void OnMenuUnslideStarted()
	{
		
		SoundManager.instance.PlaySlide1();
		
	}

	public void OnOpenPanel()
	{

		SoundManager.instance.PlaySlide2();

		SetActivePanelGroup(true);

		// Places the panel at its on-screen spot; OnClosePanel later parks it at x 1000.
		PanelGroup.transform.localPosition = new Vector3(0f, -166f, -55f);
		
		StartCoroutine(OnFadeImage(MenuSelectorGroup.GetComponentInChildren<Image>(), 1f, 0.15f, 0f));

		// The selector is snapped to RankGroup's world position and reparented while keeping it.
		// It then tweens in local space to RankGroup's SelectorTarget and fades in over 0.15 s.
		MenuSelectorGroup.transform.position = RankGroup.transform.position;

		MenuSelectorGroup.transform.SetParent(RankGroup.transform, true);

		Vector3 target_pos = RankGroup.transform.Find("SelectorTarget").localPosition;
		
		iTween.MoveTo(MenuSelectorGroup, iTween.Hash(
			"position", target_pos, 
			"islocal", true, 
			"easetype", iTween.EaseType.easeOutQuart, 
			"time", 0.15f			
			));

		// The panel unfolds vertically: y scale goes from 0 to 4.5 over 0.25 s with x fixed at
		// 7.4.
		PanelGroup.transform.localScale = new Vector3(7.4f, 0f, 1f);
		
		iTween.ScaleTo(PanelGroup, iTween.Hash(
			"scale", new Vector3(7.4f, 4.5f, 1f), 
			"easetype", iTween.EaseType.easeOutQuart, 
			"time", 0.25f
			));

	}

	/// <summary>
	/// Timeline after the initial 0.3 s wait: the panel collapses, the selector moves back and
	/// fades out after 0.1 s, and after another 0.15 s the panel is parked offscreen and
	/// reparented.
	/// </summary>
	private IEnumerator OnClosePanel()
	{

		yield return new WaitForSeconds(0.3f);

		SoundManager.instance.PlaySlide2();

		// The scale is reset to fully open so the collapse always starts from the same size.
		PanelGroup.transform.localScale = new Vector3(7.4f, 4.5f, 1f);

		iTween.ScaleTo(PanelGroup, iTween.Hash(
			"scale", new Vector3(7.4f, 0f, 1f), 
			"easetype", iTween.EaseType.easeOutQuart, 
			"time", 0.25f
			));

		yield return new WaitForSeconds(0.1f);

		Vector3 new_position = RankGroup.transform.position;

		// The selector returns to the button of the open page: Rank, Achievements, Stats or About.
		if(iMenu == 1)
		{
			new_position = AchievementsGroup.transform.position;
		}else if(iMenu == 2)
		{
			new_position = StatsGroup.transform.position;
		}else if(iMenu == 3)
		{
			new_position = AboutGroup.transform.position;
		}

		// Unlike the local move in OnOpenPanel, this tween uses world positions, matching the
		// group positions read above.
		iTween.MoveTo(MenuSelectorGroup, iTween.Hash(
			"position", new_position, 
			"easetype", iTween.EaseType.easeOutQuart, 
			"time", 0.15f
			));
		
		StartCoroutine(OnFadeImage(MenuSelectorGroup.GetComponentInChildren<Image>(), 0f, 0.1f, 0f));

		yield return new WaitForSeconds(0.15f);

		PanelGroup.transform.localPosition = new Vector3(1000f, -166f, -55f);

		SetActivePanelGroup(false);

	}

	/// <summary>
	/// A stored name equal to "Guest" gets a prompt balloon after the delay. Any other name hides
	/// the set-name background image, so the highlight is left only while a name still needs
	/// setting.
	/// </summary>
	private IEnumerator CheckPlayerName(float delay)
	{

		if(PlayerPrefs.GetString("player_name") == "Guest")
		{
			yield return new WaitForSeconds(delay);

			LaunchInfoBalloon("Tap to set your name!", GameObject.Find("PlayerNameInfoTarget"), 0f);
		}else
		{
			GameObject.Find("SetPlayerNameBackground").GetComponent<Image>().enabled = false;
		}

	}

	/// <summary>
	/// Every page button sets iMenu, puts its page at x 0 and the others at x 200, flashes its
	/// button and snaps the selector to that button's SelectorTarget without a tween.
	/// </summary>
	public void OnRankButtonPressed()
	{

		StartCoroutine("OnEnlightImage", RankBackgroundImage);

		iMenu = 0;

		PanelPlayerGroup.transform.localPosition = new Vector3(0f, 0f, 0f);
		PanelAchievementsGroup.transform.localPosition = new Vector3(200f, 0f, 0f);
		PanelStatsGroup.transform.localPosition = new Vector3(200f, 0f, 0f);
		PanelAboutGroup.transform.localPosition = new Vector3(200f, 0f, 0f);

		SoundManager.instance.PlayClick1();

		MenuSelectorGroup.transform.position = RankGroup.transform.Find("SelectorTarget").position;

		// Rechecks the name at once, so the Guest prompt shows again on every return to the Rank
		// page.
		StartCoroutine("CheckPlayerName", 0f);

	}

	public void OnAchievementsButtonPressed()
	{
		
		iMenu = 1;
		
		PanelPlayerGroup.transform.localPosition = new Vector3(200f, 0f, 0f);
		PanelAchievementsGroup.transform.localPosition = new Vector3(0f, 0f, 0f);
		PanelStatsGroup.transform.localPosition = new Vector3(200f, 0f, 0f);
		PanelAboutGroup.transform.localPosition = new Vector3(200f, 0f, 0f);

		// A normalized position of 1 scrolls the achievements list back to the top each time the
		// page opens.
		PanelAchievementsGroup.transform.Find("AchievementsScrollView").GetComponent<ScrollRect>().verticalNormalizedPosition = 1f;

		StartCoroutine("OnEnlightImage", AchievementsGroup.GetComponentInChildren<Image>());

		SoundManager.instance.PlayClick1();
		
		MenuSelectorGroup.transform.position = AchievementsGroup.transform.Find("SelectorTarget").position;
		
	}

	public void OnStatsButtonPressed()
	{
		
		iMenu = 2;
		
		PanelPlayerGroup.transform.localPosition = new Vector3(200f, 0f, 0f);
		PanelAchievementsGroup.transform.localPosition = new Vector3(200f, 0f, 0f);
		PanelStatsGroup.transform.localPosition = new Vector3(0f, 0f, 0f);
		PanelAboutGroup.transform.localPosition = new Vector3(200f, 0f, 0f);
		
		StartCoroutine("OnEnlightImage", StatsGroup.GetComponentInChildren<Image>());

		SoundManager.instance.PlayClick1();
		
		MenuSelectorGroup.transform.position = StatsGroup.transform.Find("SelectorTarget").position;
		
	}

	public void OnAboutButtonPressed()
	{
		
		iMenu = 3;
		
		PanelPlayerGroup.transform.localPosition = new Vector3(200f, 0f, 0f);
		PanelAchievementsGroup.transform.localPosition = new Vector3(200f, 0f, 0f);
		PanelStatsGroup.transform.localPosition = new Vector3(200f, 0f, 0f);
		PanelAboutGroup.transform.localPosition = new Vector3(0f, 0f, 0f);
		
		StartCoroutine("OnEnlightImage", AboutGroup.GetComponentInChildren<Image>());

		SoundManager.instance.PlayClick1();
		
		MenuSelectorGroup.transform.position = AboutGroup.transform.Find("SelectorTarget").position;
		
	}

	/// <summary>
	/// Waits 0.3 s, stops the ambient sound, brings the fader to the front as the last sibling and
	/// fades it to opaque in 0.125 s before quitting.
	/// </summary>
	private IEnumerator OnQuit()
	{
		
		yield return new WaitForSeconds(0.3f);
		
		SoundManager.instance.StopGameAmbient();
		
		FaderImage.transform.SetAsLastSibling();
		
		StartCoroutine(OnFadeImage(FaderImage, 1f, 0.125f, 0f));
		
		yield return new WaitForSeconds(0.125f);

		Application.Quit();

	}

	/// <summary>
	/// All three EXP buttons share one flag, so while any purchase request is pending, presses on
	/// the others are ignored too.
	/// </summary>
	public void OnGetExp1ButtonPressed()
	{

		if(bExpButtonsActive)
		{

			bExpButtonsActive = false;

			StartCoroutine(OnEnlightImage(GameObject.Find("GetExpPrice1Image").GetComponent<Image>()));

			StartCoroutine(OnGetExpPack(1));

		}

	}

	public void OnGetExp2ButtonPressed()
	{
		
		if(bExpButtonsActive)
		{
			
			bExpButtonsActive = false;
			
			StartCoroutine(OnEnlightImage(GameObject.Find("GetExpPrice2Image").GetComponent<Image>()));
			
			StartCoroutine(OnGetExpPack(2));
			
		}
		
	}

	public void OnGetExp3ButtonPressed()
	{
		
		if(bExpButtonsActive)
		{
			
			bExpButtonsActive = false;
			
			StartCoroutine(OnEnlightImage(GameObject.Find("GetExpPrice3Image").GetComponent<Image>()));
			
			StartCoroutine(OnGetExpPack(3));
			
		}
		
	}

	/// <summary>
	/// After a 0.3 s pause it requests the pack that matches the type, 1 to 3, then re-enables the
	/// buttons. The flag is reset once the request call returns, not when OnExpPackReceived
	/// arrives.
	/// </summary>
	private IEnumerator OnGetExpPack(int type)
	{

		yield return new WaitForSeconds(0.3f);

		if(type == 1)
		{

			Soomla.Store.Store.instance.Purchase10kPack();

		}else if(type == 2)
		{
			
			Soomla.Store.Store.instance.Purchase35kPack();

		}else if(type == 3)
		{
			
			Soomla.Store.Store.instance.Purchase150kPack();
			
		}

		bExpButtonsActive = true;

	}

	/// <summary>
	/// Handles a completed pack purchase identified by item id. The old rank is taken before adding
	/// EXP so that OnRefreshPlayerData can report every rank gained. An unknown id adds nothing,
	/// but the save, the refresh and the AdsRemoved flag still happen.
	/// </summary>
	public void OnExpPackReceived(string itemId)
	{

		int iCurrentExperience = PlayerPrefs.GetInt("player_experience", 120);
		// Rank = floor(sqrt(exp / 120)) with integer division, clamped to 1..50: for example 3500
		// / 120 = 29, and sqrt 29 ≈ 5.39 gives rank 5.
		int iOldRank = (int) Mathf.Clamp(Mathf.Floor(Mathf.Sqrt(iCurrentExperience / 120)), 1f, 50f);
		
		if(string.Compare(itemId, "10k_pack") == 0)
		{
		
			iCurrentExperience += 10000;

			AlertManager.instance.PopAlert("Congratulations! You've gained 10000 <color=#96f363>EXP</color>!", 0);

		}else if(string.Compare(itemId, "35k_pack") == 0)
		{
			
			iCurrentExperience += 35000;
			
			AlertManager.instance.PopAlert("Congratulations! You've gained 35000 <color=#96f363>EXP</color>!", 0);

		}else if(string.Compare(itemId, "150k_pack") == 0)
		{
			
			iCurrentExperience += 150000;
			
			AlertManager.instance.PopAlert("Congratulations! You've gained 150000 <color=#96f363>EXP</color>!", 0);

		}

		// Stored unclamped; the display clamps it to the 120..300000 range when it reads it.
		PlayerPrefs.SetInt("player_experience", iCurrentExperience);

		Preloader.AcceptManager();

		OnRefreshPlayerData(iOldRank);

		// Any received pack also sets AdsRemoved, and Save writes all the changed keys at once.
		PlayerPrefs.SetInt("AdsRemoved", 1);

		PlayerPrefs.Save();

	}

	public void OnSetPlayerNameButtonPressed()
	{

		// Flashes the name background to 95% white and returns it to about 12% alpha after 0.2 s.
		StartCoroutine(OnEnlightImage(GameObject.Find("SetPlayerNameBackground").GetComponent<Image>(), new Color(1f, 1f, 1f, 0.117f), new Color(1f, 1f, 1f, 1f) * 0.95f));

		SoundManager.instance.PlayClick2();

		StartCoroutine("OpenSetPlayerNameKeyboard");

	}

	public void OnAboutEmailButtonPressed()
	{

		SoundManager.instance.PlayClick2();
		
		StartCoroutine(OnEnlightImage(GameObject.Find("AboutBackground").GetComponent<Image>(), new Color(1f, 1f, 1f, 0.117f), new Color(1f, 1f, 1f, 1f) * 0.95f));

		Application.OpenURL("mailto:support@studio.example?subject=Democracy vs Freedom&body=Hello world!");

	}

	private IEnumerator OpenSetPlayerNameKeyboard()
	{

		// Arguments: empty text, ASCII keyboard, no autocorrect, single line, not secure, not
		// alert. The current name is put in right after opening.
		TouchScreenKeyboard keyboard = TouchScreenKeyboard.Open(string.Empty, TouchScreenKeyboardType.ASCIICapable, false, false, false, false);
		
		keyboard.text = PlayerPrefs.GetString("player_name");

		// Polls once per frame while the keyboard is open, cutting the text to 8 characters and
		// then stripping non-alphanumerics. Because the cut comes first, the live text can end up
		// shorter than 8.
		while(keyboard.active)
		{

			yield return null;

			string player_name = keyboard.text;

			if(player_name.Length > 8)
			{
				
				player_name = player_name.Substring(0, 8);
				
			}

			keyboard.text = StripUnallowedCharacters(player_name);

		}

		string sText = keyboard.text;
		
		sText = StripUnallowedCharacters(sText);
		
		// A name is only saved when the keyboard was confirmed and the cleaned text has 3 to 8
		// characters. A cancelled edit of valid length changes nothing. Any result under 3
		// characters gets the too-short balloon, for example "Ab!" cleaned to "Ab".
		if(keyboard.done && sText.Length > 2 && sText.Length < 9)
		{
			
			PlayerPrefs.SetString("player_name", sText);

			OnRefreshPlayerData(0);

		}else if(sText.Length < 3)
		{
			
			LaunchInfoBalloon("Your name is too short!", GameObject.Find("PlayerNameInfoTarget"), 0f);
			
		}

	}

	private string StripUnallowedCharacters(string text)
	{

		// Keeps only ASCII letters and digits, for example "Tom_99!" becomes "Tom99".
		Regex rgx = new Regex("[^a-zA-Z0-9]");
		return rgx.Replace(text, string.Empty);

	}
	
	/// <summary>
	/// Recomputes rank from stored EXP and refreshes the player panel, status bar and rank button.
	/// With iOldRank above 0 it reports each rank gained, for example from 5 to 7 it calls
	/// OnLevelAchieved(6) and then (7).
	/// </summary>
	public void OnRefreshPlayerData( int iOldRank )
	{

		// A missing or low value reads as 120, which is rank 1, and the cap 120 * 50 * 50 = 300000
		// is exactly rank 50.
		int iCurrentExperience = Mathf.Clamp(PlayerPrefs.GetInt("player_experience"), 120, 120 * 50 * 50);
		int iRank = (int) Mathf.Clamp(Mathf.Floor(Mathf.Sqrt(iCurrentExperience / 120)), 1f, 50f);

		if(iOldRank > 0)
		{

			for(int i = iOldRank + 1; i <= iRank; i++)
			{

				Achievements.instance.OnLevelAchieved(i);

			}
			
		}

		// Rank r starts at 120·r² EXP. For rank 5 that is 3000, and the next rank starts at 4320,
		// so 3500 EXP shows "500 / 1320" and a fill of about 0.38.
		int iCurrentRankExp = ((int) Mathf.Pow(iRank, 2)) * 120;
		int iNextRankExp = ((int) Mathf.Pow(Mathf.Min(iRank + 1, 50), 2)) * 120;
		
		if(iRank < 50)
		{
			
			PanelPlayerGroup.transform.Find("ExpText").GetComponent<Text>().text = (iCurrentExperience - iCurrentRankExp) + " / " + (iNextRankExp - iCurrentRankExp) + " <color=#96f363>EXP</color>";	
			
		}else
		{
			
			PanelPlayerGroup.transform.Find("ExpText").GetComponent<Text>().enabled = false;
			
		}
		
		// At rank 50 the divisor is zero, so the bar is full instead.
		PanelPlayerGroup.transform.Find("PlayerStatus/StatusProgress").GetComponent<Image>().fillAmount = iRank < 50 ? Mathf.Clamp01( (float) (iCurrentExperience - iCurrentRankExp) / (iNextRankExp - iCurrentRankExp)) : 1f;
		
		PanelPlayerGroup.transform.Find("VotingPowerText").GetComponent<Text>().text = "<color=#b2b2b2>YOUR VOTING POWER: </color>" + iRank;
		PanelPlayerGroup.transform.Find("PlayerStatus/LevelStatusText").GetComponent<Text>().text = "LV." + iRank;
		
		// Five ranks per icon: ranks 1 to 4 give 0 (Private), 5 to 9 give 1, and 45 to 49 give 9,
		// with rank 50's index 10 clamped back to 9 (Marshal).
		int iRankSpriteIndex = (int) Mathf.Clamp( Mathf.Floor( iRank / 5f), 0f, 9f);
		
		PanelPlayerGroup.transform.Find("PlayerStatus/RankStatusImage").GetComponent<Image>().overrideSprite = RankSprites[iRankSpriteIndex];
		
		string rank_name;
		
		if(iRankSpriteIndex == 9)
		{
			
			rank_name = "Marshal";
			
		}else if(iRankSpriteIndex == 8)
		{
			
			rank_name = "General";
			
		}else if(iRankSpriteIndex == 7)
		{
			
			rank_name = "Brigadier";
			
		}else if(iRankSpriteIndex == 6)
		{
			
			rank_name = "Colonel";
			
		}else if(iRankSpriteIndex == 5)
		{
			
			rank_name = "Major";
			
		}else if(iRankSpriteIndex == 4)
		{
			
			rank_name = "Captain";
			
		}else if(iRankSpriteIndex == 3)
		{
			
			rank_name = "Lieut";
			
		}else if(iRankSpriteIndex == 2)
		{
			
			rank_name = "Sergeant";
			
		}else if(iRankSpriteIndex == 1)
		{
			
			rank_name = "Corporal";
			
		}else
		{
			
			rank_name = "Private";
			
		}
		
		PanelPlayerGroup.transform.Find("PlayerStatus/NameStatusText").GetComponent<Text>().text = rank_name + " " + PlayerPrefs.GetString("player_name");
		
		StatusBar.transform.Find("StatusProgress").GetComponent<Image>().fillAmount = iRank < 50 ? Mathf.Clamp01((float) (iCurrentExperience - iCurrentRankExp) / (iNextRankExp - iCurrentRankExp)) : 1f;
		StatusBar.transform.Find("LevelStatusText").GetComponent<Text>().text = "LV." + iRank;
		StatusBar.transform.Find("NameStatusText").GetComponent<Text>().text = rank_name + " " + PlayerPrefs.GetString("player_name");
		StatusBar.transform.Find("RankStatusImage").GetComponent<Image>().overrideSprite = RankSprites[iRankSpriteIndex];
		
		// These three are looked up by name on every refresh, so they must be active whenever this
		// runs.
		Text RankText = GameObject.Find("RankText").GetComponentInChildren<Text>();
		
		Image RankSymbol = GameObject.Find("RankSymbol").GetComponent<Image>();
		
		Image RankProgress = GameObject.Find("RankProgress").GetComponent<Image>();
		
		RankText.text = iRank.ToString();
		
		RankSymbol.GetComponent<Image>().overrideSprite =  RankSprites[iRankSpriteIndex];
		
		// Unlike iNextRankExp, fNextRankExp is not capped at 50, so at rank 50 the fill
		// computes (300000-300000)/(312120-300000) = 0.
		float fCurrentRankExp = 120f * Mathf.Pow(iRank, 2);
		float fNextRankExp = 120f * Mathf.Pow((iRank + 1), 2);
		
		RankProgress.fillAmount = Mathf.Clamp01((iCurrentExperience - fCurrentRankExp) / (fNextRankExp - fCurrentRankExp));
		
	}

	/// <summary>
	/// Fills the two four-row team lists from string tables where column 0 is the name and column 1
	/// the level. A name of "x" marks an empty slot, which gets a transparent icon and blank texts.
	/// Each table needs at least four rows, and a non-numeric level makes int.Parse throw.
	/// </summary>
	public void SetRankings( int final, int player_place, string[,] tank_1_ranking, string[,] tank_2_ranking )
	{

		GameObject StatsDemocracyList = GameObject.Find("StatsDemocracyList");
		GameObject StatsFreedomList = GameObject.Find("StatsFreedomList");

		for (int i = 0; i < 4; i++) 
		{
			
			string sName = tank_1_ranking[i, 0];
			
			string player_index = string.Empty + (i + 1);
			
			if(sName == "x")
			{
				
				StatsDemocracyList.transform.Find("Player" + player_index + "Item/RankImage").GetComponent<Image>().color = new Color(1f, 1f, 1f, 0f);
				StatsDemocracyList.transform.Find("Player" + player_index + "Item/PlayerNameText").GetComponent<Text>().text = string.Empty;
				StatsDemocracyList.transform.Find("Player" + player_index + "Item/PositionText").GetComponent<Text>().text = string.Empty;
				
			}else
			{

				// The level maps to an icon as on the player panel, for example level 23 gives
				// floor(4.6) = 4, the Captain sprite.
				int iRankSpriteIndex = (int) Mathf.Clamp( Mathf.Floor( int.Parse(tank_1_ranking[i, 1]) / 5f), 0f, 9f);

				StatsDemocracyList.transform.Find("Player" + player_index + "Item/RankImage").GetComponent<Image>().color = new Color(1f, 1f, 1f, 1f);
				StatsDemocracyList.transform.Find("Player" + player_index + "Item/RankImage").GetComponent<Image>().overrideSprite = RankSprites[iRankSpriteIndex];
				
				StatsDemocracyList.transform.Find("Player" + player_index + "Item/PlayerNameText").GetComponent<Text>().text = sName;
				StatsDemocracyList.transform.Find("Player" + player_index + "Item/PositionText").GetComponent<Text>().text = player_index;
				
			}
			
		}

		// Same treatment for the second team's list.
		for (int i = 0; i < 4; i++) 
		{
			
			string sName = tank_2_ranking[i, 0];
			
			string player_index = string.Empty + (i + 1);
			
			if(sName == "x")
			{
				
				StatsFreedomList.transform.Find("Player" + player_index + "Item/RankImage").GetComponent<Image>().color = new Color(1f, 1f, 1f, 0f);
				StatsFreedomList.transform.Find("Player" + player_index + "Item/PlayerNameText").GetComponent<Text>().text = string.Empty;
				StatsFreedomList.transform.Find("Player" + player_index + "Item/PositionText").GetComponent<Text>().text = string.Empty;
				
			}else
			{
				
				int iRankSpriteIndex = (int) Mathf.Clamp( Mathf.Floor( int.Parse(tank_2_ranking[i, 1]) / 5f), 0f, 9f);
				
				StatsFreedomList.transform.Find("Player" + player_index + "Item/RankImage").GetComponent<Image>().color = new Color(1f, 1f, 1f, 1f);
				StatsFreedomList.transform.Find("Player" + player_index + "Item/RankImage").GetComponent<Image>().overrideSprite = RankSprites[iRankSpriteIndex];
				
				StatsFreedomList.transform.Find("Player" + player_index + "Item/PlayerNameText").GetComponent<Text>().text = sName;
				StatsFreedomList.transform.Find("Player" + player_index + "Item/PositionText").GetComponent<Text>().text = player_index;
				
			}
			
		}

		// Row 4 is forced visible and row 5 hidden in both lists after the rows are filled.
		StatsFreedomList.transform.Find("Player4Item").GetComponent<CanvasGroup>().alpha = 1f;
		StatsDemocracyList.transform.Find("Player4Item").GetComponent<CanvasGroup>().alpha = 1f;

		StatsFreedomList.transform.Find("Player5Item").GetComponent<CanvasGroup>().alpha = 0f;
		StatsDemocracyList.transform.Find("Player5Item").GetComponent<CanvasGroup>().alpha = 0f;

	}

	public void SetStats( int tank_1_victories, int tank_2_victories, int current_level, int fire_counter, int iTurn )
	{

		// The total adds 1 to the two victory counts, so the game in progress is counted. The map
		// label joins "N0.0" and the level, for example level 3 shows N0.03.
		GameObject.Find("StatsInfoLeftContentText").GetComponent<Text>().text = "DEMOCRACY VICTORIES: " + tank_1_victories + "\nCURRENT TURN: " + iTurn + "\nTOTAL GAMES: " + (tank_1_victories + tank_2_victories + 1);
		GameObject.Find("StatsInfoRightContentText").GetComponent<Text>().text = "FREEDOM VICTORIES: " + tank_2_victories + "\nCURRENT MAP: N0.0" + current_level + "\nSHOTS FIRED: " + fire_counter;

	}

	/// <summary>
	/// Spawns a fresh balloon from the PopBalloon prefab each call and hands it the text, the
	/// target, the delay and the current team, along with fixed values.
	/// </summary>
	public void LaunchInfoBalloon( string text, GameObject hTarget, float delay )
	{

		GameObject hPopBalloon = (GameObject) Instantiate(Resources.Load("PopBalloon", typeof(GameObject)));
		
		hPopBalloon.GetComponent<PopBalloon>().OnLaunch(1, iTeam, hTarget, delay, text, 1.25f, 1.5f, 0f);

	}

	/// <summary>
	/// Flash: the image turns white with five times its alpha, capped at 1 (0.1 becomes 0.5), and
	/// after 0.2 s it settles at mid grey with the original alpha rather than its original colour.
	/// </summary>
	private IEnumerator OnEnlightImage( Image targetImage )
	{

		float iOpacity = targetImage.color.a;
		
		targetImage.color = new Color(1f, 1f, 1f, Mathf.Clamp01(iOpacity * 5));
		
		yield return new WaitForSeconds(0.2f);
		
		targetImage.color = new Color(0.5f, 0.5f, 0.5f, iOpacity);

	}

	/// <summary>
	/// Sets the highlight colour, then after 0.2 s restores the given start colour.
	/// </summary>
	private IEnumerator OnEnlightImage( Image targetImage, Color startColor, Color enlightColor )
	{

		targetImage.color = enlightColor;

		yield return new WaitForSeconds(0.2f);
		
		targetImage.color = startColor;

	}

	/// <summary>
	/// After the delay it enables the image and moves its alpha linearly from the current value to
	/// the target over fadingTime, forcing the colour to white. Clamp01 makes the last Lerp step
	/// return the target exactly, which ends the loop. If the alpha already equals the target, the
	/// loop is skipped.
	/// </summary>
	private IEnumerator OnFadeImage(Image targetImage, float targetOpacity, float fadingTime, float delay)
	{

		yield return new WaitForSeconds(delay);

		targetImage.enabled = true;

		float startOpacity = targetImage.color.a;

		float time = 0;
		
		float current_opacity = startOpacity;

		while(current_opacity != targetOpacity)
		{

			time += Time.deltaTime;

			current_opacity = Mathf.Lerp(startOpacity, targetOpacity, Mathf.Clamp01(time / fadingTime));

			targetImage.color = new Color(1f, 1f, 1f, current_opacity);

			yield return null;

		}

		// A fully faded image is disabled, so it is neither drawn nor hit by UI clicks.
		if(targetOpacity == 0f)
		{
			
			targetImage.enabled = false;

		}


	}

	/// <summary>
	/// Pulses the text between grey 0.7 and white once per second: the offset sine times 0.15 plus
	/// 0.15 spans 0 to 0.3. It stops when the text's own active flag is cleared; deactivating a
	/// parent does not end it.
	/// </summary>
	private IEnumerator OnShine( Text text )
	{

		float time = 0f;
		
		while(text.gameObject.activeSelf)
		{

			time += Time.deltaTime;
			
			float shining = Mathf.Sin((time * Mathf.PI * 2f) - (Mathf.PI * 0.3f)) * 0.15f + 0.15f;

			text.color = new Color(0.7f + shining, 0.7f + shining, 0.7f + shining, 1f);
			
			yield return null;
			
		}

	}

}
