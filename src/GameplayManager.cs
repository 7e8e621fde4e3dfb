/*
 * Drives the client side of a two-team, turn-based tank match in which each team votes on its
 * tank's next order. Start finds the scene UI by name, loads the team and experience from
 * PlayerPrefs, spawns both tanks and asks NetworkManager for the level state. From then on
 * NetworkManager calls public methods such as OnSetTurn, OnRefreshVotes, OnTankOrders and
 * OnSetLevel, which update iVotes, tank positions, bricks and the shared score bar. Update runs
 * per-frame timers for the turn and reload rings, and while this client holds the moderator flag
 * it sends one environment snapshot per turn. Vote buttons send weighted orders and grant
 * experience through AddExperience, which saves progress and recomputes rank; the menu, panels and
 * finish screen are animated with iTween moves and coroutines.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

using UnityEngine.UI;
using System.Text.RegularExpressions;

public class GameplayManager : MonoBehaviour
{
	// timers
	private float										fTime;
	private int											iTeam; // 1 dem, 2 free
	/// <summary>
	/// Current turn number, set by OnSetTurn; it goes with every order and environment message and
	/// appears in the stats and turn texts.
	/// </summary>
	private int											iTurn = 0;

	// logic & votes
	private int											iModerator = 0;
	private bool										bGameFinished = false;
	/// <summary>
	/// True once this client has voted in the current turn. Every vote button checks it, so the
	/// player votes at most once per turn. ResetTurn either clears it or reports an abstention.
	/// </summary>
	private bool										bVoted;
	/// <summary>
	/// Set by either fire vote and read by OnTankOrders to decide whether the coming turn's hits
	/// earn battle experience.
	/// </summary>
	private bool										bVotedForFire = false;

	/// <summary>
	/// Set only when the player voted fire and their own team's tank then fired. It gates
	/// experience in OnAddScore and the kill counter in OnTankDestroyed.
	/// </summary>
	private bool										bAllowBattleExperience = false;

	/// <summary>
	/// Team player counts from OnSetTurn. LaunchFinishScreen scales the placement reward by the
	/// player's own team count.
	/// </summary>
	private int											iTeam1PlayersCount = 0;
	private int											iTeam2PlayersCount = 0;

	// UI settings
	private float										fControlSizeFactor;

	// control variables
	private bool										bMenu = false;
	private int											iMenu = 0;
	private bool										bExpButtonsActive;

	// variables
	private bool										bFreshStart;
	/// <summary>
	/// Respawn flags raised by OnTankDestroyed. The moderator broadcast in Update reads and clears
	/// them, sending each as the fourth field of its tank's segment.
	/// </summary>
	private bool										bTank1Spawn = false;
	private bool										bTank2Spawn = false;

	/// <summary>
	/// Shared tug-of-war score: tank 1 scoring lowers it and tank 2 scoring raises it. Start sets
	/// 30 out of a maximum of 60, and OnAddScore decides the round when either end is reached.
	/// </summary>
	private int											iTanksScore = 0;
	private int											iTanksMaxScore;
	private int											iRoundState = 0; // 0-normal, 1-democracy win, 2-freedom win
	/// <summary>
	/// Tanks destroyed during the current turn. ResetTurn clears it and LaunchSceneBalloon reads
	/// it.
	/// </summary>
	private int											iTurnTanksDestroyed = 0;
	/// <summary>
	/// Enemy tanks destroyed over the whole round while battle experience was allowed. A value of
	/// zero at the end grants the pacifist achievement.
	/// </summary>
	private int											iTanksDestroyed = 0;

	/// <summary>
	/// One entry per object tagged Bricks: 1 means standing and 0 means destroyed. The moderator
	/// sends it as a digit string, and OnSetLevel replaces it when the lengths match.
	/// </summary>
	public int[]										iBricksStatus;

	// nodes
	private GameObject									hTank1;
	private GameObject									hTank2;
	private Transform[]									spawnObjects;

	// texts
	private Text										UpButtonText;
	private Text										DownButtonText;
	private Text										LeftButtonText;
	private Text										RightButtonText;
	private Text										WaitButtonText;
	private Text										FireNormalButtonText;
	private Text										FireHeavyButtonText;
	private Text										Tank1BarText;
	private Text										Tank2BarText;

	// images
	private Image										TimeProgress;
	private Image										FireNormalProgress;
	private Image										FireHeavyProgress;
	private Text										RankText;
	private Image										RankProgress;
	private Image										RankSymbol;
	private GameObject									RankGroup;
	private Image										RankBackgroundImage;
	/// <summary>
	/// Rank icons are indexed by floor(rank / 5), clamped to 0..9, so the loaded sheet must hold at
	/// least ten sprites.
	/// </summary>
	private Sprite[]									RankSprites;
	/// <summary>
	/// Heavy-fire reload progress from 0 to 4. Update adds 0.2 per second but caps it at 3.99999,
	/// so the exact value 4 that enables heavy fire comes only from OnSetTurn.
	/// </summary>
	private float										fFireHeavyTime;
	/// <summary>
	/// False while a reload is pending. The matching reload sound plays once and sets the flag back
	/// to true.
	/// </summary>
	private bool										bHeavyReloadedSound;
	private bool										bNormalReloadedSound;
	private GameObject									hBar;

	private Image										UpImage;
	private Image										DownImage;
	private Image										LeftImage;
	private Image										RightImage;
	private Image										WaitImage;
	private Image										FireNormalImage;
	private Image										FireHeavyImage;

	private Image										LoadingImage;
	private Image										FaderImage;

	// groups
	private CanvasGroup									Hints;

	// control groups
	private GameObject									TankControlsGroup;
	private GameObject									ChatBar;
	private ChatManager									hChatManager;

	// fader groups
	private CanvasGroup									TankImagesGroup;
	private CanvasGroup									ProgressImagesGroup;
	private bool										bControlsGroupFading = false;

	// list of selectable options
	public List<Text>									hMostVotedTexts;
	public List<Text>									hLeastVotedTexts;

	// votes
	private int[]										iVotes;

	// player stats
	private int											iPlayerRank;
	/// <summary>
	/// Lifetime experience, saved in PlayerPrefs under player_experience. iPlayerScore counts only
	/// what was gained since this scene started.
	/// </summary>
	private int											iPlayerExperience = 0;
	private int											iPlayerScore = 0;

	// color variables
	private Color										cActiveColor;
	private Color										cInactiveColor;

	// menu variables
	private GameObject									AchievementsGroup;
	private GameObject									StatsGroup;
	private GameObject									HelpGroup;
	private GameObject									QuitGroup;
	private GameObject									PanelGroup;
	private GameObject									PanelPlayerGroup;
	private GameObject									PanelAchievementsGroup;
	private GameObject									PanelStatsGroup;
	private GameObject									MenuSelectorGroup;
	private GameObject									HelpPanelGroup;

	// stats
	private int											iStatsTank1Victories = 0;
	private int											iStatsTank2Victories = 0;
	private int											iStatsCurrentLevel = 0;
	private int											iStatsFireCount = 0;
	private int											iStatsPlayerPlace = 0;
	/// <summary>
	/// Counts of this player's vote presses, and of turns where their fire vote was followed by
	/// their own tank firing. Both are shown on the finish screen.
	/// </summary>
	private int											iStatsPlayerOrders = 0;
	private int											iStatsPlayerShots = 0;

	// finish screen groups
	private GameObject									FinishGroup;
	private GameObject									OpenInterfaceTargets;
	private GameObject									CloseInterfaceTargets;

	// core methods
	static GameplayManager								_instance;

	/// <summary>
	/// Looks the manager up in the scene on first use and caches it; it returns null if the scene
	/// has none.
	/// </summary>
	public static GameplayManager instance
	{
		get
		{
			if(_instance == null)
				_instance = FindObjectOfType<GameplayManager>();
			
			return _instance;
		}
	}

	void Start()
	{
		// reset variables
		fTime					= 0;
		iTeam					= 1;
		// Starting as true makes the ResetTurn call at the end of Start clear the flag without
		// sending an abstention order for turn 0.
		bVoted					= true;
		bVotedForFire			= false;
		bGameFinished			= false;
		bAllowBattleExperience	= false;

		// The score starts at the middle of a 60-point range. Reaching 0 gives state 2 and
		// reaching 60 gives state 1 (see OnAddScore).
		iTanksScore				= 30;
		iTanksMaxScore			= 60;
		iPlayerRank				= 1;
		bMenu					= false;
		iMenu					= 0;
		iRoundState				= 0;
		iTurnTanksDestroyed		= 0;
		iTanksDestroyed			= 0;
		bExpButtonsActive		= true;
		fFireHeavyTime			= 0.0f;
		bHeavyReloadedSound		= true;
		bNormalReloadedSound	= true;
		bFreshStart				= true;

		bTank1Spawn				= false;
		bTank2Spawn				= false;

		// set control colors
		cActiveColor = new Color(0.5f, 0.5f, 0.5f, 1.0f);
		cInactiveColor = new Color(0.5f, 0.5f, 0.5f, 0.5f);

		// load team setting
		iTeam	= PlayerPrefs.GetInt("team");

		// load player profile
		iPlayerExperience = Mathf.Clamp(PlayerPrefs.GetInt("player_experience"), 120, 300000); // min 120, max 300000
		iPlayerScore = 0;
		// Rank is floor(sqrt(experience / 120)) using integer division, clamped to 1..50. Example:
		// 1200 EXP gives sqrt(10) = 3.16, so rank 3. The 300000 cap gives sqrt(2500) = 50, which
		// is exactly the top rank.
		iPlayerRank = (int) Mathf.Clamp(Mathf.Floor(Mathf.Sqrt(iPlayerExperience / 120)), 1.0f, 50.00f);

		// turn off the other team's controls
		if(iTeam == 1)
		{
			// disable elements
			GameObject.Find("Tank2Controls").SetActive(false);
			// With the lines around it, this hides every team-2 element for a team-1 player; the
			// else branch mirrors it. A team value from PlayerPrefs other than 1 or 2 hides
			// neither set.
			GameObject.Find("Tank2RankGroup").SetActive(false);

			GameObject.Find("AchievementsTank2Background").SetActive(false);
			GameObject.Find("HelpTank2Background").SetActive(false);
			GameObject.Find("StatsTank2Background").SetActive(false);
			GameObject.Find("QuitTank2Background").SetActive(false);

			GameObject.Find("PanelTank2Background").SetActive(false);
			GameObject.Find("MenuSelectorTank2Image").SetActive(false);
			GameObject.Find("PanelCloseTeam2Image").SetActive(false);
		}
		else if(iTeam == 2)
		{
			// disable elements
			GameObject.Find("Tank1Controls").SetActive(false);
			GameObject.Find("Tank1RankGroup").SetActive(false);

			GameObject.Find("AchievementsTank1Background").SetActive(false);
			GameObject.Find("StatsTank1Background").SetActive(false);
			GameObject.Find("HelpTank1Background").SetActive(false);
			GameObject.Find("QuitTank1Background").SetActive(false);

			GameObject.Find("PanelTank1Background").SetActive(false);
			GameObject.Find("MenuSelectorTank1Image").SetActive(false);
			GameObject.Find("PanelCloseTeam1Image").SetActive(false);
		}

		// load ranks
		RankSprites = Resources.LoadAll<Sprite>("Textures/Ranks01");

		// Default control scale. OnGameplayPrepare replaces it only when the screen reports a
		// positive dpi.
		fControlSizeFactor = 1;

		// find buttons' children text element
		UpButtonText			= GameObject.Find("UpButton").GetComponentInChildren<Text>();
		DownButtonText			= GameObject.Find("DownButton").GetComponentInChildren<Text>();
		LeftButtonText			= GameObject.Find("LeftButton").GetComponentInChildren<Text>();
		RightButtonText			= GameObject.Find("RightButton").GetComponentInChildren<Text>();
		WaitButtonText			= GameObject.Find("WaitButton").GetComponentInChildren<Text>();
		FireNormalButtonText	= GameObject.Find("FireNormalButton").GetComponentInChildren<Text>();
		FireHeavyButtonText		= GameObject.Find("FireHeavyButton").GetComponentInChildren<Text>();
		Tank1BarText			= GameObject.Find("Tank1BarText").GetComponentInChildren<Text>();
		Tank2BarText			= GameObject.Find("Tank2BarText").GetComponentInChildren<Text>();
		TimeProgress			= GameObject.Find("TimeProgress").GetComponent<Image>();
		FireNormalProgress		= GameObject.Find("FireNormalProgress").GetComponent<Image>();
		FireHeavyProgress		= GameObject.Find("FireHeavyProgress").GetComponent<Image>();

		hBar = GameObject.Find("Bar");

		// reference to control elements
		UpImage					= GameObject.Find("UpImage").GetComponent<Image>();
		DownImage				= GameObject.Find("DownImage").GetComponent<Image>();
		LeftImage				= GameObject.Find("LeftImage").GetComponent<Image>();
		RightImage				= GameObject.Find("RightImage").GetComponent<Image>();
		WaitImage				= GameObject.Find("WaitImage").GetComponent<Image>();
		FireNormalImage			= GameObject.Find("FireNormaImage").GetComponent<Image>();
		FireHeavyImage			= GameObject.Find("FireHeavyImage").GetComponent<Image>();
		LoadingImage			= GameObject.Find("LoadingImage").GetComponent<Image>();

		Hints					= GameObject.Find("Hints").GetComponent<CanvasGroup>();

		TankImagesGroup			= GameObject.Find("TankImages").GetComponent<CanvasGroup>();
		ProgressImagesGroup		= GameObject.Find("ProgressImages").GetComponent<CanvasGroup>();

		// gameplay player rank bar
		RankText				= GameObject.Find("RankText").GetComponentInChildren<Text>();
		RankProgress			= GameObject.Find("RankProgress").GetComponent<Image>();
		RankSymbol				= GameObject.Find("RankSymbol").GetComponent<Image>();
		RankGroup				= GameObject.Find("RankGroup");
		RankBackgroundImage		= GameObject.Find("RankBackground").GetComponent<Image>();

		FaderImage				= GameObject.Find("FaderImage").GetComponent<Image>();

		// control groups
		TankControlsGroup		= GameObject.Find("TankControlsGroup");
		ChatBar					= GameObject.Find("ChatBar");
		hChatManager			= GameObject.Find("ChatTextsGroup").GetComponent<ChatManager>();

		// finally, set the menu groups
		AchievementsGroup		= GameObject.Find("AchievementsGroup");
		StatsGroup				= GameObject.Find("StatsGroup");
		HelpGroup				= GameObject.Find("HelpGroup");
		QuitGroup				= GameObject.Find("QuitGroup");
		PanelGroup				= GameObject.Find("PanelGroup");
		PanelPlayerGroup		= GameObject.Find("PanelPlayerGroup");
		PanelAchievementsGroup	= GameObject.Find("PanelAcheivementsGroup");
		PanelStatsGroup			= GameObject.Find("PanelStatsGroup");
		MenuSelectorGroup		= GameObject.Find("MenuSelectorGroup");
		HelpPanelGroup			= GameObject.Find("HelpPanelGroup");

		// finish group
		FinishGroup				= GameObject.Find("FinishGroup");
		// Found before being deactivated, because GameObject.Find does not return inactive
		// objects. LaunchFinishScreen and SetRankings reactivate it through this stored reference.
		FinishGroup.SetActive(false);

		// other groups
		OpenInterfaceTargets	= GameObject.Find("OpenInterfaceTargets");
		CloseInterfaceTargets	= GameObject.Find("CloseInterfaceTargets");

		// initialize iTween library
		iTween.Init(RankGroup);
		iTween.Init(AchievementsGroup);
		iTween.Init(StatsGroup);
		iTween.Init(HelpGroup);
		iTween.Init(QuitGroup);
		iTween.Init(PanelGroup);
		iTween.Init(MenuSelectorGroup);

		Achievements.instance.OnRefreshList();

		// set groups
		OnSetPanels();

		bControlsGroupFading = false;

		// set text lists
		hMostVotedTexts		= new List<Text>();
		hLeastVotedTexts	= new List<Text>();

		// initialize votes
		iVotes = new int[7];

		// prepare gameplay
		OnGameplayPrepare();

		// set status to feed a team value
		hBar.SendMessage("OnSetTeam", iTeam);

		// ResetTurn needs iVotes and the button texts found above, so it must come after them.
		// Here it sets the vote texts and button colours for the first turn.
		ResetTurn();

		// now open a socket and send a message to check your initial turn
		NetworkManager.instance.OnConnectToLevel();
		NetworkManager.instance.OnGetGameInfo();
		// Replies arrive later through public callbacks such as OnSetTurn, OnSetModerator and
		// OnSetLevel. The loading image enabled next stays until the first OnSetTurn fades it out.
		NetworkManager.instance.OnGetRankings();

		// display the loading image
		LoadingImage.enabled = true;
	}

	/// <summary>
	/// Parks the panel off to the side at x = 1000 under the Gameplay parent and hides the menu
	/// buttons. With bMenu false at Start, SetActiveMenuButtons(false) does act here.
	/// </summary>
	void OnSetPanels()
	{
		PanelGroup.transform.localPosition = new Vector3(1000, -166, -55);

		SetActivePanelGroup(false);

		SetActiveMenuButtons(false);
	}

	/// <summary>
	/// Acts only when state equals bMenu, so callers set bMenu first. OnRankButtonPressed sets it
	/// true before showing the buttons, and OnCloseMenu sets it false before OnMenuUnslideFinished
	/// hides them. Running iTween moves on the four buttons are stopped before they are toggled.
	/// </summary>
	void SetActiveMenuButtons(bool state)
	{
		if(bMenu != state)
			return;
		
		iTween.Stop(AchievementsGroup);
		iTween.Stop(StatsGroup);
		iTween.Stop(HelpGroup);
		iTween.Stop(QuitGroup);

		AchievementsGroup.SetActive(state);
		StatsGroup.SetActive(state);
		HelpGroup.SetActive(state);
		QuitGroup.SetActive(state);

		MenuSelectorGroup.SetActive(state);

		OpenInterfaceTargets.SetActive(state);
		CloseInterfaceTargets.SetActive(state);

		FaderImage.gameObject.SetActive(state);
	}

	/// <summary>
	/// Acts only when state differs from bMenu. While the menu is open (bMenu true) it can hide the
	/// controls, and after OnCloseMenu clears bMenu it can show them again.
	/// </summary>
	void SetActiveControls(bool state)
	{
		if(bMenu == state)
			return;

		iTween.Stop(TankControlsGroup);
		iTween.Stop(ChatBar);

		TankControlsGroup.SetActive(state);
		ChatBar.SetActive(state);
	}

	/// <summary>
	/// Both tanks are instantiated before either spawn is chosen, because GetSpawnTransform
	/// measures distance from the other tank's current position.
	/// </summary>
	void OnGameplayPrepare()
	{
		// gather spawn points
		GameObject hSpawnObject = GameObject.Find("Spawns");
		spawnObjects = new Transform[hSpawnObject.transform.childCount];
		for(int n = 0; n < hSpawnObject.transform.childCount; ++n)
			spawnObjects[n] = hSpawnObject.transform.GetChild(n);

		// create objects
		hTank1 = (GameObject) Instantiate(Resources.Load("Tank1", typeof(GameObject)));
		hTank2 = (GameObject) Instantiate(Resources.Load("Tank2", typeof(GameObject)));

		int[] hInitSpawn = GetSpawnTransform(1);
		hTank1.GetComponent<TankController>().OnSetTransform(hInitSpawn[0], hInitSpawn[1], hInitSpawn[2], false);
		hInitSpawn = GetSpawnTransform(2);
		hTank2.GetComponent<TankController>().OnSetTransform(hInitSpawn[0], hInitSpawn[1], hInitSpawn[2], false);

		// Every Bricks-tagged object starts as standing. The array length fixes the range of IDs
		// that OnBrickDestroyed and OnSetLevel accept.
		iBricksStatus = new int[GameObject.FindGameObjectsWithTag("Bricks").Length];
		for(int n = 0; n < iBricksStatus.Length; ++n)
			iBricksStatus[n] = 1;

		// Scales the controls by the screen's physical width in inches: t = clamp((inches - 3.15)
		// / 2.65, 0, 1) and factor = lerp(1, 0.8, t). A 1080-pixel screen at 360 dpi is 3 inches
		// wide, giving factor 1 and scale 4. Any screen 5.8 inches or wider gets 0.8 and scale
		// 3.2.
		if(Screen.dpi > 0.0F)
		{
			float iScreenSize = Screen.width / Screen.dpi;

			iScreenSize = Mathf.Min(Mathf.Max(0.0F, iScreenSize - 3.15F) / 2.65F, 1.0F);

			iScreenSize = Mathf.Lerp(1.0F, 0.8F, iScreenSize);

			// Stored for CheckControlsOverlaying, whose overlap radius shrinks along with the
			// controls.
			fControlSizeFactor = iScreenSize;

			TankControlsGroup.transform.localScale = new Vector3(4.0F, 4.0F, 4.0F) * iScreenSize;

			HelpPanelGroup.transform.Find("OrderGroup").transform.localScale = new Vector3(1.0F, 1.0F, 1.0F) * iScreenSize;
		}

		// Starts the pulsing colour on the voting-power text. It runs until that text's own object
		// is deactivated.
		StartCoroutine("OnShine", PanelPlayerGroup.transform.Find("VotingPowerText").GetComponent<Text>());

		OnRefreshRank(false);

		// Only rank-1 players keep the help panel open at the start.
		if(iPlayerRank > 1)
			HelpPanelGroup.SetActive(false);
	}

	/// <summary>
	/// Adds to both the lifetime total and this session's score, saves the total at once, and
	/// recomputes rank with the same formula as Start. When the rank changes, each rank passed gets
	/// its own achievement call: going from rank 3 to rank 6 calls OnLevelAchieved for 4, 5 and 6.
	/// The total is not clamped here, but rank stops at 50.
	/// </summary>
	void AddExperience(int iExperience)
	{
		iPlayerExperience += iExperience;
		iPlayerScore += iExperience;

		// save acquired experience
		PlayerPrefs.SetInt("player_experience", iPlayerExperience);
		Preloader.AcceptManager();

		// calculate rank
		int iNewRank = (int) Mathf.Clamp(Mathf.Floor(Mathf.Sqrt(iPlayerExperience / 120)), 1.0f, 50.00f);
		if(iNewRank != iPlayerRank)
		{
			// level up balloon
			LaunchLevelUpBalloon();

			// fill every sub-level with achievement
			for(int i = iPlayerRank + 1; i <= iNewRank; ++i)
				Achievements.instance.OnLevelAchieved(i);

			iPlayerRank = iNewRank;

			SoundManager.instance.PlayLevelUp(0.95F);
		}
	}

	/// <summary>
	/// Once the finish screen is up, only that screen's status is refreshed; before that, the
	/// gameplay rank bar and the menu profile are. The fill is the fraction of the way from
	/// 120*rank^2 to 120*(rank+1)^2. Example: rank 3 with 1200 EXP spans 1080 to 1920, so the fill
	/// is 120 / 840, about 0.14.
	/// </summary>
	public void OnRefreshRank(bool bSoundEffect)
	{
		if(bSoundEffect)
			SoundManager.instance.PlayGainEXP();

		// finish screen
		if(bGameFinished)
		{
			// do not change colors, just the text
			StartCoroutine("OnEnlightImage", GameObject.Find("FinishSummaryBar").GetComponent<Image>());

			// update the finish group rank, too
			OnRefreshFinishPlayerStatus();
		}
		else // gameplay
		{
			StartCoroutine(OnEnlightImage(RankBackgroundImage, new Color(0.5F, 0.5F, 0.5F)));

			RankText.text = iPlayerRank.ToString();

			// calculate the symbol
			int iSymbol = (int) Mathf.Clamp(Mathf.Floor(iPlayerRank / 5.0f), 0, 9);
			// Ranks 1 to 4 use sprite 0, ranks 5 to 9 use sprite 1, and so on. Rank 50 would give
			// 10 and is clamped to 9.
			RankSymbol.GetComponent<Image>().overrideSprite = RankSprites[iSymbol];

			float iLevelMin = 120 * Mathf.Pow(iPlayerRank, 2);
			float iLevelMax = 120 * Mathf.Pow(iPlayerRank + 1, 2);
			RankProgress.fillAmount = Mathf.Clamp01((iPlayerExperience - iLevelMin) / (iLevelMax - iLevelMin));

			OnRefreshPlayerProfile();
		}
	}

	// protected methods
	void OnSpawnTank(int nTank)
	{
		// Any value other than 1 spawns tank 2. OnSetTeam is applied again afterwards, so both
		// tanks receive their enemy flag after the spawn.
		if(nTank == 1)
			hTank1.SendMessage("OnSpawn");
		else
			hTank2.SendMessage("OnSpawn");

		OnSetTeam(iTeam);
	}

	/// <summary>
	/// Moves the shared score toward 0 for tank 1 and toward the maximum for tank 2, then derives
	/// iRoundState, which the moderator sends in the environment message. Example: from 30, tank 1
	/// scoring 5 gives 25, state 0, and the bar receives 25 / 60, about 0.42. Any other iTank
	/// leaves the score unchanged but still updates the state and the bar.
	/// </summary>
	public void OnAddScore(int iTank, int iScore, Vector3 vPosition)
	{
		if(iTank == 1)
			iTanksScore -= iScore;
		if(iTank == 2)
			iTanksScore += iScore;
		
		if(iTanksScore <= 0)
			iRoundState = 2;
		else if(iTanksScore >= iTanksMaxScore)
			iRoundState = 1;
		else
			iRoundState = 0;
		
		hBar.SendMessage("SetValue", Mathf.Clamp(iTanksScore, 0, iTanksMaxScore) / (float) iTanksMaxScore);

		// Only scores credited to the other team's tank pay out, and only in a turn where
		// bAllowBattleExperience is set. The reward is iScore * 10 EXP (3 points give 30), shown
		// flying from the hit position to the rank bar.
		if((iTank == 1 && iTeam == 2) || (iTank == 2 && iTeam == 1))
		{
			if(bAllowBattleExperience)
			{
				LaunchExperience(
					iScore * 10,
					vPosition,
					RankGroup.transform.position,
					1.0F,
					0.75F,
					1
				);
			}
		}
	}
	
	/// <summary>
	/// Replaces the destroyed tank with a new instance at the spawn point farthest from the
	/// surviving tank. It flags the respawn for the next moderator broadcast and queues a balloon
	/// over the survivor. The spawn is chosen before the new instance exists, so distance is
	/// measured from the other, still-present tank.
	/// </summary>
	public void OnTankDestroyed(int nTank)
	{
		int[] hInitSpawn = GetSpawnTransform(nTank);
		if(nTank == 1)
		{
			bTank1Spawn = true;
			
			hTank1 = (GameObject) Instantiate(Resources.Load("Tank1", typeof(GameObject)));
			hTank1.GetComponent<TankController>().OnSetTransform(hInitSpawn[0], hInitSpawn[1], hInitSpawn[2], false);
			
			StartCoroutine(LaunchSceneBalloon("", 2, hTank2, 2.0F));
		}
		
		if(nTank == 2)
		{
			bTank2Spawn = true;
			
			hTank2 = (GameObject) Instantiate(Resources.Load("Tank2", typeof(GameObject)));
			hTank2.GetComponent<TankController>().OnSetTransform(hInitSpawn[0], hInitSpawn[1], hInitSpawn[2], false);
			
			StartCoroutine(LaunchSceneBalloon("", 1, hTank1, 2.0F));
		}

		// Counted before the queued balloons check it 0.95 seconds later, so when both tanks die
		// in one turn neither balloon shows.
		++ iTurnTanksDestroyed;

		// if this is your destroyed enemy, add this to the counter
		if(bAllowBattleExperience && ((nTank == 1 && iTeam == 2) || (nTank == 2 && iTeam == 1)))
			++ iTanksDestroyed;

		// This achievement counts any destroyed enemy tank, whether or not the player's vote
		// earned battle experience.
		if((nTank == 1 && iTeam == 2) || (nTank == 2 && iTeam == 1))
			Achievements.instance.OnTankDestroyed();
	}

	/// <summary>
	/// Returns {x, z, yaw} of the spawn child farthest from the other tank, each value truncated to
	/// int. Ties keep the earlier child because the comparison is strict. With no spawns, or all
	/// spawns at distance 0, the result is {0, 0, 0}. An iTank other than 1 or 2 measures from the
	/// world origin.
	/// </summary>
	int[] GetSpawnTransform(int iTank)
	{
		// initialize the distance point
		Vector3 vTargetPosition = new Vector3();
		if(iTank == 1)
			vTargetPosition = hTank2.transform.position;
		else if(iTank == 2)
			vTargetPosition = hTank1.transform.position;

		Vector3 vBestPosition = new Vector3();
		float fBestAngle = 0;
		float fBestDistance = 0;

		// find the furthest spawn position
		for(int n = 0; n < spawnObjects.Length; ++n)
		{
			float fSpawnDistance = Vector3.Distance(vTargetPosition, spawnObjects[n].transform.position);

			if(fSpawnDistance > fBestDistance)
			{
				fBestDistance = fSpawnDistance;
				vBestPosition = spawnObjects[n].transform.position;
				fBestAngle = spawnObjects[n].transform.rotation.eulerAngles.y;
			}
		}

		return new int[] {(int) vBestPosition.x, (int) vBestPosition.z, (int) fBestAngle};
	}

	/// <summary>
	/// Adds a sine ripple of amplitude about 0.0113, with eight periods per unit, to a linear fill.
	/// The ripple is zero at every multiple of 0.125, so 0 maps to 0, 0.5 to 0.5 and 1 to 1.
	/// Callers clamp the result to 0..1 as a fill amount.
	/// </summary>
	float CircleToSquare(float fFactor)
	{
		return Mathf.Sin(fFactor * Mathf.PI * 8.0F) * -0.011291808F + fFactor;
	}

	/// <summary>
	/// fTime restarts at 0 in each ResetTurn and drives three rings. The turn ring fills over 5
	/// seconds (fTime * 0.2), the normal-fire ring over 1 second, and the heavy-fire ring follows
	/// fFireHeavyTime / 4.
	/// </summary>
	void Update()
	{
		fTime += Time.deltaTime;

		float iTimeTransform = fTime * 0.2f;

		TimeProgress.fillAmount				= Mathf.Clamp01(CircleToSquare(iTimeTransform));
		// Max keeps the ring from shrinking when fTime restarts. It drops only when OnTankOrders
		// sets it to 0 after a normal shot, and it then refills within one second.
		FireNormalProgress.fillAmount		= Mathf.Max(Mathf.Clamp01(CircleToSquare(fTime)), FireNormalProgress.fillAmount);

		// Plays once, 0.1 seconds into the turn after a normal shot.
		if(!bNormalReloadedSound && fTime > 0.1f)
		{
			bNormalReloadedSound = true;
			SoundManager.instance.PlayNormalReload();
		}

		// At 0.2 per second, an empty heavy reload needs 19.075 seconds to pass 3.815 and play its
		// sound. The sound is not played once the game has finished.
		if(fFireHeavyTime < 4)
		{
			if(!bHeavyReloadedSound)
			{
				if(fFireHeavyTime > 3.815f && !bGameFinished)
				{
					bHeavyReloadedSound = true;

					SoundManager.instance.PlayRocketReload();
				}
			}

			fFireHeavyTime = Mathf.Clamp(fFireHeavyTime + Time.deltaTime * 0.2f, 0, 3.99999f);
		}
		FireHeavyProgress.fillAmount		= Mathf.Clamp01(CircleToSquare(fFireHeavyTime * 0.25f));

		// After 3.5 seconds of a turn, the moderator client sends one environment snapshot and
		// clears iModerator, so it sends again only after the next OnSetModerator(1). The format
		// is tank1 x,z,r,respawn / tank2 x,z,r,respawn / brick digits / score,roundState, for
		// example 12,-4,90,0/3,8,270,1/1101/30,0.
		if(fTime > 3.5f)
		{
			if(iModerator == 1)
			{
				int iTank1RespawnInt = 0;
				int iTank2RespawnInt = 0;
				if(bTank1Spawn)
				{
					iTank1RespawnInt = 1;

					bTank1Spawn = false;
				}
				if(bTank2Spawn)
				{
					iTank2RespawnInt = 1;

					bTank2Spawn = false;
				}
				int[] hTankTransform = hTank1.GetComponent<TankController>().OnGetTransform();
				string iMessageTank1 = hTankTransform[0] + "," + hTankTransform[1] + "," + hTankTransform[2] + "," + iTank1RespawnInt;

				hTankTransform = hTank2.GetComponent<TankController>().OnGetTransform();

				string iMessageBricks = string.Empty;
				for(int n = 0; n < iBricksStatus.Length; ++n)
					iMessageBricks += iBricksStatus[n].ToString();

				// check tanks score
				iTanksScore = Mathf.Clamp(iTanksScore, 0, iTanksMaxScore);

				string iMessage = iMessageTank1 + "/" + hTankTransform[0] + "," + hTankTransform[1] + "," + hTankTransform[2] + "," + iTank2RespawnInt;
				iMessage = iMessage + "/" + iMessageBricks + "/" + iTanksScore + "," + iRoundState;

				NetworkManager.instance.OnSendEnvironment(iTurn, iMessage);
				
				iModerator = 0;
			}
		}

		// prepare selected texts
		foreach(Text iText in hMostVotedTexts)
		{
			// Most-voted texts are white. When a text carries more than one Shadow, its first
			// shadow is turned on here and turned off for the least-voted texts, which get the
			// team's tint.
			iText.color = new Color(1.0f, 1.0f, 1.0f, 1.0f);
			Shadow[] hShadows = iText.GetComponents<Shadow>();
			if(hShadows.Length > 1)
				hShadows[0].enabled = true;
		}
		foreach(Text iText in hLeastVotedTexts)
		{
			if(iTeam == 1)
				iText.color = new Color(0.556f, 0.607f, 0.776f, 1.0f);
			else if(iTeam == 2)
				iText.color = new Color(0.823f, 0.524f, 0.524f, 1.0f);
			
			Shadow[] hShadows = iText.GetComponents<Shadow>();
			if(hShadows.Length > 1)
				hShadows[0].enabled = false;
		}

	}
	
	/// <summary>
	/// Grants the experience first, then animates it. The world position is projected into viewport
	/// space, and a ray through that point is cast onto the horizontal plane at the height of
	/// TankImagesGroup (Plane(up, -y) holds the points whose y equals the group's y). If the ray
	/// misses, the pop starts at the world origin. The start point is moved 0.1 along z, and the
	/// PopExperience prefab is parented under MainCanvas.
	/// </summary>
	public void LaunchExperience(int iScore, Vector3 vPosition, Vector3 vTarget, float fScale, float fUpScale, int iType)
	{
		AddExperience(iScore);

		// convert position to viewport
		vPosition = Camera.main.WorldToViewportPoint(vPosition);

		Plane hPlaneImages = new Plane(new Vector3(0, 1, 0), -TankImagesGroup.transform.position.y);
		float iDistance = 1000.0F;

		Vector3 vEndPosition = new Vector3(0, 0, 0);
		Ray hRay = Camera.main.ViewportPointToRay(vPosition);

		if(hPlaneImages.Raycast(hRay, out iDistance))
			vEndPosition = hRay.GetPoint(iDistance);

		vEndPosition.z += 0.1F;

		GameObject hFloatExp = (GameObject) Instantiate(Resources.Load("PopExperience", typeof(GameObject)));
		hFloatExp.transform.SetParent(GameObject.Find("MainCanvas").transform, false);
		hFloatExp.GetComponent<PopExperience>().OnLaunch(iScore, vEndPosition, vTarget, fScale, fUpScale, iType);
	}

	/// <summary>
	/// Shows "Turn N" for the current iTurn as a PopText under SceneBalloonsGroup.
	/// </summary>
	public void LaunchTurnText()
	{
		// create gameobject (additional time isn't needed)
		GameObject hPopText = (GameObject) Instantiate(Resources.Load("PopText", typeof(GameObject)));
		hPopText.transform.SetParent(GameObject.Find("SceneBalloonsGroup").transform, false);
		hPopText.GetComponent<PopText>().OnLaunch("Turn " + iTurn, new Vector3(0, 206, 75), 1.0F, 0.0F);
	}

	/// <summary>
	/// Waits 0.95 seconds before checking iTurnTanksDestroyed, so a second destruction in the same
	/// turn also counts; with two or more, nothing is shown. The click sound plays at the target's
	/// x and z at height 2.
	/// </summary>
	IEnumerator LaunchSceneBalloon(string sText, int iTank, GameObject hTarget, float iTime)
	{
		yield return new WaitForSeconds(0.95F);
		if(iTurnTanksDestroyed < 2)
		{
			GameObject hPopBalloon = (GameObject) Instantiate(Resources.Load("PopBalloon", typeof(GameObject)));
			hPopBalloon.GetComponent<PopBalloon>().OnLaunch(0, iTank, hTarget, 0.0F, sText, 1.0F, iTime, 1.0F);
			SoundManager.instance.PlayClick2OnScene(new Vector3(hTarget.transform.position.x, 2, hTarget.transform.position.z));
		}
	}

	/// <summary>
	/// Anchors the balloon to the finish-screen target once the game has finished, and to the
	/// gameplay rank target before that.
	/// </summary>
	public void LaunchLevelUpBalloon()
	{
		GameObject hTarget;
		if(bGameFinished)
			hTarget = GameObject.Find("FinishRankUpTarget");
		else
			hTarget = GameObject.Find("RankUpTarget");

		GameObject hCongrats = (GameObject) Instantiate(Resources.Load("PopBalloon", typeof(GameObject)));
		hCongrats.GetComponent<PopBalloon>().OnLaunch(1, iTeam, hTarget, 0.95F, "level up!", 1.25F, 2, 0.0F);
	}

	public void LaunchInfoBalloon(string text, GameObject hTarget, float delay)
	{
		GameObject hInfoTeam1 = (GameObject) Instantiate(Resources.Load("PopBalloon", typeof(GameObject)));
		hInfoTeam1.GetComponent<PopBalloon>().OnLaunch(1, iTeam, hTarget, delay, text, 1.25F, 1.5F, 0.0F);
	}

	/// <summary>
	/// Dims every order button and flashes the pressed image. It keeps the pressed button's reload
	/// ring at full opacity and dims the other ring or rings to 0.7 alpha, then counts the order
	/// for the finish summary. ResetTurn restores full colour.
	/// </summary>
	void OrderButtonPressed(Image targetImage)
	{
		// hide ALL buttons (the lame way)
		UpImage.color = cInactiveColor;
		DownImage.color = cInactiveColor;
		LeftImage.color = cInactiveColor;
		RightImage.color = cInactiveColor;
		WaitImage.color = cInactiveColor;
		FireNormalImage.color = cInactiveColor;
		FireHeavyImage.color = cInactiveColor;

		// except firing ones
		if(targetImage.GetInstanceID() != FireNormalImage.GetInstanceID())
			FireNormalProgress.color			= new Color(1.0f, 1.0f, 1.0f, 0.7f);
		if(targetImage.GetInstanceID() != FireHeavyImage.GetInstanceID())
			FireHeavyProgress.color				= new Color(1.0f, 1.0f, 1.0f, 0.7f);

		StartCoroutine("OnEnlightImage", targetImage);

		SoundManager.instance.PlayClick3();

		++ iStatsPlayerOrders;
	}
	
	/// <summary>
	/// Flashes the image white at five times its alpha (capped at 1) for 0.2 seconds, then restores
	/// the colour it had on entry. Example: alpha 0.2 flashes at 1.0.
	/// </summary>
	IEnumerator OnEnlightImage(Image targetImage)
	{
		Color		iStartColor = targetImage.color;

		float		iImageAlpha = targetImage.color.a;
		targetImage.color = new Color(1.0f, 1.0f, 1.0f, Mathf.Clamp01(iImageAlpha * 5.0F));

		yield return new WaitForSeconds(0.2f);

		targetImage.color = iStartColor;
	}
	
	/// <summary>
	/// Same flash, but it restores the given colour instead of the colour found on entry.
	/// </summary>
	IEnumerator OnEnlightImage(Image targetImage, Color startColor)
	{
		float		iImageAlpha = targetImage.color.a;
		targetImage.color = new Color(1.0f, 1.0f, 1.0f, Mathf.Clamp01(iImageAlpha * 5.0F));

		yield return new WaitForSeconds(0.2f);

		targetImage.color = startColor;
	}

	/// <summary>
	/// Shows enlightColor for 0.2 seconds, then sets startColor; the image's current colour is
	/// ignored.
	/// </summary>
	IEnumerator OnEnlightImage(Image targetImage, Color startColor, Color enlightColor)
	{
		targetImage.color = enlightColor;

		yield return new WaitForSeconds(0.2f);

		targetImage.color = startColor;
	}

	/// <summary>
	/// Alternates white and cActiveColor every 0.1 seconds and ends active. Vote presses stop it by
	/// name.
	/// </summary>
	IEnumerator OnBlinkImage(Image targetImage)
	{
		Color		cEnlightedColor = new Color(1.0f, 1.0f, 1.0f, 1.0f);
		
		targetImage.color = cEnlightedColor;
		yield return new WaitForSeconds(0.1f);
		targetImage.color = cActiveColor;
		yield return new WaitForSeconds(0.1f);
		targetImage.color = cEnlightedColor;
		yield return new WaitForSeconds(0.1f);
		targetImage.color = cActiveColor;
	}

	/// <summary>
	/// Same blink, but it ends at cInactiveColor. OnTankOrders uses it on a fire button after that
	/// shot.
	/// </summary>
	IEnumerator OnBlinkImageAndDeactivate(Image targetImage)
	{
		Color		cEnlightedColor = new Color(1.0f, 1.0f, 1.0f, 1.0f);
		
		targetImage.color = cEnlightedColor;
		yield return new WaitForSeconds(0.1f);
		targetImage.color = cActiveColor;
		yield return new WaitForSeconds(0.1f);
		targetImage.color = cEnlightedColor;
		yield return new WaitForSeconds(0.1f);
		targetImage.color = cInactiveColor;
	}

	/// <summary>
	/// Enables the image and lerps its alpha to targetOpacity over fadingTime seconds, resetting
	/// RGB to white. The loop ends because Clamp01 reaches 1 and Lerp then returns the target
	/// exactly. Reaching 0 disables the image.
	/// </summary>
	IEnumerator OnFadeImage(Image targetImage, float targetOpacity, float fadingTime)
	{
		targetImage.enabled = true;

		float startOpacity = targetImage.color.a;
		float time = 0;
		float current_opacity = startOpacity;
		
		while(current_opacity != targetOpacity)
		{
			time += Time.deltaTime;
			current_opacity = Mathf.Lerp(startOpacity, targetOpacity, Mathf.Clamp01(time / fadingTime));
			targetImage.color = new Color(1, 1, 1, current_opacity);
			
			yield return null;
		}

		if(targetOpacity == 0)
			targetImage.enabled = false;
	}

	/// <summary>
	/// Same as OnFadeImage but for a CanvasGroup. The object is activated first and deactivated
	/// when its alpha reaches 0.
	/// </summary>
	IEnumerator OnFadeGroup(CanvasGroup targetGroup, float targetOpacity, float fadingTime)
	{
		targetGroup.gameObject.SetActive(true);
		
		float startOpacity = targetGroup.alpha;
		float time = 0;
		float current_opacity = startOpacity;
		
		while(current_opacity != targetOpacity)
		{
			time += Time.deltaTime;
			current_opacity = Mathf.Lerp(startOpacity, targetOpacity, Mathf.Clamp01(time / fadingTime));
			targetGroup.alpha = current_opacity;
			
			yield return null;
		}

		if(targetOpacity == 0)
			targetGroup.gameObject.SetActive(false);
	}

	/// <summary>
	/// Runs 0.6 seconds after each OnSetLevel, and bControlsGroupFading keeps a second run from
	/// starting while one is still fading. The reference point is 1.4 units below TankImagesGroup.
	/// Distances use only viewport x and y, because Vector2.Distance drops z.
	/// </summary>
	IEnumerator CheckControlsOverlaying()
	{
		yield return new WaitForSeconds(0.6f);

		if(!bControlsGroupFading)
		{
			bControlsGroupFading = true;

			Vector3 vImagesGroupPosition = TankImagesGroup.transform.position;
			vImagesGroupPosition.y -= 1.4F;

			Vector3 vControlsViewportPosition	= Camera.main.WorldToViewportPoint(vImagesGroupPosition);
			Vector3 vTank1ViewportPosition		= Camera.main.WorldToViewportPoint(hTank1.transform.position);
			Vector3 vTank2ViewportPosition		= Camera.main.WorldToViewportPoint(hTank2.transform.position);

			// The overlap radius is 0.189 of the viewport scaled by the control size factor: 0.189
			// on small screens, about 0.151 at factor 0.8. The player's own tank always counts;
			// the enemy counts only when it is not in grass.
			float iFadeOutOpacity = 0.4f;
			float iFadeOutDistance = 0;
			float iMinFadeOutDistance = 0.189F * fControlSizeFactor;

			bool bNeedFading = false;

			if(iTeam == 1)
			{
				iFadeOutDistance = Vector2.Distance(vControlsViewportPosition, vTank1ViewportPosition);

				if(iFadeOutDistance < iMinFadeOutDistance)
				{
					bNeedFading = true;
				}
				else
				{
					if(!hTank2.GetComponent<TankController>().IsInGrass())
					{
						iFadeOutDistance = Vector2.Distance(vControlsViewportPosition, vTank2ViewportPosition);

						if(iFadeOutDistance < iMinFadeOutDistance)
							bNeedFading = true;
					}
				}
			}
			else if(iTeam == 2)
			{
				iFadeOutDistance = Vector2.Distance(vControlsViewportPosition, vTank2ViewportPosition);

				if(iFadeOutDistance < iMinFadeOutDistance)
				{
					bNeedFading = true;
				}
				else
				{
					if(!hTank1.GetComponent<TankController>().IsInGrass())
					{
						iFadeOutDistance = Vector2.Distance(vControlsViewportPosition, vTank1ViewportPosition);
						
						if(iFadeOutDistance < iMinFadeOutDistance)
							bNeedFading = true;
					}
				}
			}

			// Fades at 2 alpha per second down to 0.4. The progress group is set from the tank
			// group's alpha minus one step, clamped to 0.7..1. The other branch raises both back
			// to 1 the same way.
			if(bNeedFading)
			{
				while(TankImagesGroup.alpha > iFadeOutOpacity)
				{
					TankImagesGroup.alpha = Mathf.Clamp(TankImagesGroup.alpha - Time.deltaTime * 2.0f, iFadeOutOpacity, 1.0f);
					ProgressImagesGroup.alpha = Mathf.Clamp(TankImagesGroup.alpha - Time.deltaTime * 2.0f, 0.7f, 1.0f);
					yield return null;
				}
			}
			else if(TankImagesGroup.alpha != 1.0f)
			{
				while(TankImagesGroup.alpha < 1.0f)
				{
					TankImagesGroup.alpha = Mathf.Clamp(TankImagesGroup.alpha + Time.deltaTime * 2.0f, iFadeOutOpacity, 1.0f);
					ProgressImagesGroup.alpha = Mathf.Clamp(TankImagesGroup.alpha + Time.deltaTime * 2.0f, 0.7f, 1.0f);
					yield return null;
				}
			}

			bControlsGroupFading = false;
		}
	}

	/// <summary>
	/// Moves the panel under MainCanvas at sibling index 5, which sets its draw order among the
	/// canvas children, or back under Gameplay when it closes.
	/// </summary>
	public void SetActivePanelGroup(bool state)
	{
		if(state)
		{
			PanelGroup.transform.SetParent(GameObject.Find("MainCanvas").transform);
			PanelGroup.transform.SetSiblingIndex(5);
		}
		else
		{
			PanelGroup.transform.SetParent(GameObject.Find("Gameplay").transform);
		}
	}

	/// <summary>
	/// Brings the panel from its parked x = 1000 to the centre and grows it from zero height to 4.5
	/// in 0.25 seconds. Meanwhile the selector fades in, is re-parented under RankGroup while
	/// keeping its world position, and slides to RankGroup's SelectorTarget.
	/// </summary>
	public void OnOpenPanel()
	{
		SoundManager.instance.PlaySlide2();

		SetActivePanelGroup(true);

		PanelGroup.transform.localPosition = new Vector3(0, -166, -55);

		// enlight rank button
		StartCoroutine(OnFadeImage(MenuSelectorGroup.GetComponentInChildren<Image>(), 1.0F, 0.15f));
		MenuSelectorGroup.transform.position = RankGroup.transform.position;
		MenuSelectorGroup.transform.SetParent(RankGroup.transform, true);

		Vector3 iTargetPosition = RankGroup.transform.Find("SelectorTarget").localPosition;
		iTween.MoveTo(MenuSelectorGroup, iTween.Hash("position", iTargetPosition, "islocal", true, "easetype", iTween.EaseType.easeInOutCubic, "time", 0.15f));

		PanelGroup.transform.localScale = new Vector3(7.4F, 0.0F, 1.0F);
		iTween.ScaleTo(PanelGroup, iTween.Hash("scale", new Vector3(7.4F, 4.5F, 1.0F), "easetype", iTween.EaseType.easeInOutCubic, "time", 0.25f));
	}

	/// <summary>
	/// After 0.3 seconds, shrinks the panel to zero height. After another 0.1 seconds it sends the
	/// selector to the button of the page last shown (iMenu 0 rank, 1 achievements, 2 stats) while
	/// fading it. Then 0.15 seconds later it parks the panel at x = 1000 back under Gameplay.
	/// </summary>
	IEnumerator OnClosePanel()
	{
		yield return new WaitForSeconds(0.3f);

		SoundManager.instance.PlaySlide2();

		PanelGroup.transform.localScale = new Vector3(7.4F, 4.5F, 1.0F);
		iTween.ScaleTo(PanelGroup, iTween.Hash("scale", new Vector3(7.4F, 0.0F, 1.0F), "easetype", iTween.EaseType.easeInOutCubic, "time", 0.25f));

		yield return new WaitForSeconds(0.1f);

		Vector3 iTargetPosition = RankGroup.transform.position;

		if(iMenu == 1)
			iTargetPosition = AchievementsGroup.transform.position;
		else if(iMenu == 2)
			iTargetPosition = StatsGroup.transform.position;

		iTween.MoveTo(MenuSelectorGroup, iTween.Hash("position", iTargetPosition, "easetype", iTween.EaseType.easeInOutCubic, "time", 0.15f));
		StartCoroutine(OnFadeImage(MenuSelectorGroup.GetComponentInChildren<Image>(), 0.0F, 0.1f));

		yield return new WaitForSeconds(0.15f);

		PanelGroup.transform.localPosition = new Vector3(1000, -166, -55);

		SetActivePanelGroup(false);
	}

	/// <summary>
	/// Pages switch by position: the shown page sits at local x = 0 and the other two at x = 200.
	/// The achievements scroll view returns to the top each time.
	/// </summary>
	public void OnAchievementsButtonPressed()
	{
		iMenu = 1;

		PanelPlayerGroup.transform.localPosition = new Vector3(200, 0, 0);
		PanelAchievementsGroup.transform.localPosition = new Vector3(0, 0, 0);
		PanelStatsGroup.transform.localPosition = new Vector3(200, 0, 0);

		ScrollRect hScrollView = PanelAchievementsGroup.transform.Find("AchievementsScrollView").GetComponent<ScrollRect>();
		hScrollView.verticalNormalizedPosition = 1.0f;

		StartCoroutine("OnEnlightImage", AchievementsGroup.GetComponentInChildren<Image>());

		SoundManager.instance.PlayClick1();

		MenuSelectorGroup.transform.position = AchievementsGroup.transform.Find("SelectorTarget").position;
	}

	public void OnStatsButtonPressed()
	{
		iMenu = 2;

		PanelPlayerGroup.transform.localPosition = new Vector3(200, 0, 0);
		PanelAchievementsGroup.transform.localPosition = new Vector3(200, 0, 0);
		PanelStatsGroup.transform.localPosition = new Vector3(0, 0, 0);

		StartCoroutine("OnEnlightImage", StatsGroup.GetComponentInChildren<Image>());

		SoundManager.instance.PlayClick1();
		MenuSelectorGroup.transform.position = StatsGroup.transform.Find("SelectorTarget").position;
	}

	public void OnQuitButtonPressed()
	{
		StartCoroutine("OnEnlightImage", QuitGroup.GetComponentInChildren<Image>());
		SoundManager.instance.PlayClick1();

		StartCoroutine("OnBackToMenu");
	}

	/// <summary>
	/// Closes the menu first. The help panel fades in after OpenHelp's 0.89-second delay and click
	/// sound.
	/// </summary>
	public void OnHelpButtonPressed()
	{
		StartCoroutine("OnEnlightImage", HelpGroup.GetComponentInChildren<Image>());
		SoundManager.instance.PlayClick1();

		OnCloseMenu();
		StartCoroutine("OpenHelp", 0.89F);
	}

	/// <summary>
	/// Waits 0.3 seconds and fades the loading image in over 0.125 seconds; only then does it
	/// disconnect and load the Menu scene.
	/// </summary>
	IEnumerator OnBackToMenu()
	{
		yield return new WaitForSeconds(0.3f);

		Camera.main.SendMessage("OnTurnBloomOFF");

		SoundManager.instance.StopGameAmbient();
		StartCoroutine(OnFadeImage(LoadingImage, 1.0f, 0.125f));
		yield return new WaitForSeconds(0.125f);

		NetworkManager.instance.OnDisconnect();
		Application.LoadLevel("Menu");
	}

	/// <summary>
	/// Same fade-out as OnBackToMenu, but it reopens the socket and requests a level instead of
	/// leaving the scene.
	/// </summary>
	IEnumerator OnRejoinLevel()
	{
		yield return new WaitForSeconds(0.3f);

		Camera.main.SendMessage("OnTurnBloomOFF");
		
		SoundManager.instance.StopGameAmbient();
		StartCoroutine(OnFadeImage(LoadingImage, 1.0f, 0.125f));
		yield return new WaitForSeconds(0.125f);

		NetworkManager.instance.OpenSocket();
		NetworkManager.instance.OnRequestLevel();
	}

	public void OnGameDisconnected()
	{
		StartCoroutine("OnBackToMenu");
	}

	/// <summary>
	/// Always shows the player page (iMenu 0). If the menu is closed, it sets bMenu first so
	/// SetActiveMenuButtons(true) acts, then fades the screen to half alpha. It slides the controls
	/// and chat away while the rank, achievements, stats, help and quit buttons slide in 0.05
	/// seconds apart (0.2 to 0.4). If the menu is already open, it only moves the selector to the
	/// rank button.
	/// </summary>
	public void OnRankButtonPressed()
	{
		StartCoroutine("OnEnlightImage", RankBackgroundImage);
		SoundManager.instance.PlayClick1();
		iMenu = 0;

		PanelPlayerGroup.transform.localPosition = new Vector3(0, 0, 0);
		PanelAchievementsGroup.transform.localPosition = new Vector3(200, 0, 0);
		PanelStatsGroup.transform.localPosition = new Vector3(200, 0, 0);

		if(!bMenu)
		{
			bMenu = true;
			
			// slide the buttons
			SetActiveMenuButtons(true);

			// fade screen
			StartCoroutine(OnFadeImage(FaderImage, 0.5f, 0.25f));

			// The controls tween drives the sequence: its start plays the slide sound, and its
			// completion calls OnMenuSlideFinished, which opens the panel.
			iTween.MoveTo(TankControlsGroup,
			              iTween.Hash("delay", 0.200f,
			            "position", GameObject.Find("CloseControlsTarget").transform.localPosition,
			            "islocal", true,
			            "easetype", iTween.EaseType.easeInOutCubic,
			            "time", 0.25f,
			            "onstart", "OnMenuSlideStarted",
			            "onstarttarget", gameObject,
			            "oncomplete", "OnMenuSlideFinished",
			            "oncompletetarget", gameObject));

			iTween.MoveTo(ChatBar,
			              iTween.Hash("delay", 0.200f,
			            "position", GameObject.Find("CloseChatTarget").transform.localPosition,
			            "islocal", true,
			            "easetype", iTween.EaseType.easeInOutCubic,
			            "time", 0.25f));

			iTween.MoveTo(RankGroup,
			              iTween.Hash("delay", 0.200f,
			            "position", GameObject.Find("OpenMenu1Target").transform.localPosition,
			            "islocal", true,
			            "easetype", iTween.EaseType.easeInOutCubic,
			            "time", 0.25f));

			iTween.MoveTo(AchievementsGroup,
			              iTween.Hash("delay", 0.250f,
			            "position", GameObject.Find("OpenMenu2Target").transform.localPosition,
			            "islocal", true,
			            "easetype", iTween.EaseType.easeInOutCubic,
			            "time", 0.25f));

			iTween.MoveTo(StatsGroup,
			              iTween.Hash("delay", 0.300f,
			            "position", GameObject.Find("OpenMenu3Target").transform.localPosition,
			            "islocal", true,
			            "easetype", iTween.EaseType.easeInOutCubic,
			            "time", 0.25f));

			iTween.MoveTo(HelpGroup,
			              iTween.Hash("delay", 0.350f,
			            "position", GameObject.Find("OpenMenu4Target").transform.localPosition,
			            "islocal", true,
			            "easetype", iTween.EaseType.easeInOutCubic,
			            "time", 0.25f));

			iTween.MoveTo(QuitGroup,
			              iTween.Hash("delay", 0.400f,
			            "position", GameObject.Find("OpenMenu5Target").transform.localPosition,
			            "islocal", true,
			            "easetype", iTween.EaseType.easeInOutCubic,
			            "time", 0.25f));
		}
		else
		{
			MenuSelectorGroup.transform.position = RankGroup.transform.Find("SelectorTarget").position;

			StartCoroutine("CheckPlayerName", 0.15f);
		}
	}

	/// <summary>
	/// Runs when the controls have slid away. It opens the panel, then hides the controls and chat;
	/// bMenu is already true, so SetActiveControls(false) acts.
	/// </summary>
	void OnMenuSlideFinished()
	{
		OnOpenPanel();

		SetActiveControls(false);

		StartCoroutine("CheckPlayerName", 0.300f);
	}

	void OnMenuSlideStarted()
	{
		SoundManager.instance.PlaySlide1();
	}

	/// <summary>
	/// A player still named Guest gets a prompt balloon after the delay. Any other name hides the
	/// name-button background at once.
	/// </summary>
	IEnumerator CheckPlayerName(float delay)
	{
		if(PlayerPrefs.GetString("player_name") == "Guest")
		{
			yield return new WaitForSeconds(delay);
			
			LaunchInfoBalloon("Tap to set your name!", GameObject.Find("PlayerNameInfoTarget"), 0.0F);
		}
		else
		{
			GameObject.Find("SetPlayerNameBackground").GetComponent<Image>().enabled = false;
		}
	}

	public void OnChatButtonPressed()
	{
		StartCoroutine("OpenChatKeyboard");
		SoundManager.instance.PlayClick2();
	}

	/// <summary>
	/// Each frame while the keyboard is open, the text is cut to 48 characters, stripped of
	/// everything except letters, digits, space and ? ! . , and written back. After the keyboard
	/// closes, the message is sent only if the keyboard finished as done with non-empty text; a
	/// cancelled keyboard sends nothing.
	/// </summary>
	IEnumerator OpenChatKeyboard()
	{
		TouchScreenKeyboard iNativeKeyboard = TouchScreenKeyboard.Open("", TouchScreenKeyboardType.Default, false, false, false, false);
		while(iNativeKeyboard.active)
		{
			yield return null;
			
			string text = iNativeKeyboard.text;
			if(iNativeKeyboard.text.Length > 48)
				text = text.Substring(0, 48);
			
			text = StripUnallowedChatCharacters(text);
			
			iNativeKeyboard.text = text;
		}
		
		if(iNativeKeyboard.done && iNativeKeyboard.text.Length > 0)
		{
			NetworkManager.instance.OnChat(iTeam, iPlayerRank, PlayerPrefs.GetString("player_name"), StripUnallowedChatCharacters(iNativeKeyboard.text));
		}
	}

	public void OnSetPlayerNameButtonPressed()
	{
		StartCoroutine(OnEnlightImage(
			GameObject.Find("SetPlayerNameBackground").GetComponent<Image>(),
			new Color(1.0f, 1.0f, 1.0f, 0.117f),
			Color.white * 0.95f));

		SoundManager.instance.PlayClick2();
		StartCoroutine("OpenSetPlayerNameKeyboard");
	}

	/// <summary>
	/// Pre-fills the saved name. While the keyboard is open, it cuts the name to 8 characters,
	/// keeps only ASCII letters and digits, and sends the cleaned name to the server every frame.
	/// After closing, a done name of 3 to 8 characters is saved and shown, and a shorter one (done
	/// or cancelled) gets a warning balloon. Example: typing Ab_c! leaves Abc, which is saved.
	/// </summary>
	IEnumerator OpenSetPlayerNameKeyboard()
	{
		TouchScreenKeyboard iNativeKeyboard = TouchScreenKeyboard.Open("", TouchScreenKeyboardType.ASCIICapable, false, false, false, false);

		iNativeKeyboard.text = PlayerPrefs.GetString("player_name");
		
		while(iNativeKeyboard.active)
		{
			yield return null;
			
			string text = iNativeKeyboard.text;
			if(iNativeKeyboard.text.Length > 8)
				text = text.Substring(0, 8);
			
			text = StripUnallowedPlayerNameCharacters(text);
			
			iNativeKeyboard.text = text;

			NetworkManager.instance.OnChangeName(text);
		}

		string player_name = iNativeKeyboard.text;
		player_name = StripUnallowedPlayerNameCharacters(player_name);
		if(iNativeKeyboard.done && player_name.Length > 2 && player_name.Length < 9)
		{
			PlayerPrefs.SetString("player_name", player_name);
			
			OnRefreshPlayerProfile();
		}
		else if(player_name.Length < 3)
		{
			LaunchInfoBalloon("Your name is too short!", GameObject.Find("PlayerNameInfoTarget"), 0.0F);
		}
	}

	/// <summary>
	/// Removes every character outside a-z, A-Z and 0-9.
	/// </summary>
	string StripUnallowedPlayerNameCharacters (string text)
	{
		Regex rgx = new Regex("[^a-zA-Z0-9]");
		return rgx.Replace (text, "");
	}

	/// <summary>
	/// Same as the name filter, but it also keeps space and ? ! . ,
	/// </summary>
	string StripUnallowedChatCharacters (string text)
	{
		Regex rgx = new Regex("[^a-zA-Z0-9 ?!.,]");
		return rgx.Replace (text, "");
	}
	
	public void OnCloseMenuPressed()
	{
		StartCoroutine("OnEnlightImage", PanelGroup.transform.Find("PanelCloseGroup").GetComponentInChildren<Image>());
		SoundManager.instance.PlayClick1();
		OnCloseMenu();
	}

	public void OnCloseHelpPressed()
	{
		StartCoroutine("OnEnlightImage", HelpPanelGroup.transform.Find("HelpButton1Image").GetComponent<Image>());
		StartCoroutine("OnEnlightImage", HelpPanelGroup.transform.Find("HelpButton2Image").GetComponent<Image>());
		SoundManager.instance.PlayClick1();

		StartCoroutine("CloseHelp");
	}

	/// <summary>
	/// Waits 0.3 seconds, then fades the help panel out over 0.1 seconds; OnFadeGroup deactivates
	/// it at zero.
	/// </summary>
	IEnumerator CloseHelp()
	{
		yield return new WaitForSeconds(0.300f);

		StartCoroutine(OnFadeGroup(HelpPanelGroup.GetComponent<CanvasGroup>(), 0.0F, 0.1f));
	}

	IEnumerator OpenHelp(float delay)
	{
		yield return new WaitForSeconds(delay);

		SoundManager.instance.PlayClick2();

		yield return new WaitForSeconds(0.010f);

		StartCoroutine(OnFadeGroup(HelpPanelGroup.GetComponent<CanvasGroup>(), 1.0F, 0.1f));
	}

	/// <summary>
	/// Reverses OnRankButtonPressed. It clears bMenu so SetActiveControls(true) shows the controls,
	/// closes the panel, and slides the buttons back with delays from 0.5 (quit) to 0.7 (rank); the
	/// controls and chat return at 0.75. The controls' completion calls OnMenuUnslideFinished,
	/// which hides the menu buttons now that bMenu is false.
	/// </summary>
	public void OnCloseMenu()
	{
		bMenu = false;

		SetActiveControls(true);

		StartCoroutine("OnClosePanel");

		iTween.MoveTo(TankControlsGroup,
		              iTween.Hash("delay", 0.750f,
		            "position", GameObject.Find("OpenControlsTarget").transform.localPosition,
		            "islocal", true,
		            "easetype", iTween.EaseType.easeInOutCubic,
		            "time", 0.25f,
		            "oncomplete", "OnMenuUnslideFinished",
		            "oncompletetarget", gameObject));

		iTween.MoveTo(ChatBar,
		              iTween.Hash("delay", 0.750f,
		            "position", GameObject.Find("OpenChatTarget").transform.localPosition,
		            "islocal", true,
		            "easetype", iTween.EaseType.easeInOutCubic,
		            "time", 0.25f));

		iTween.MoveTo(RankGroup,
		              iTween.Hash("delay", 0.700f,
		            "position", GameObject.Find("CloseMenu1Target").transform.localPosition,
		            "islocal", true,
		            "easetype", iTween.EaseType.easeInOutCubic,
		            "time", 0.25f));

		iTween.MoveTo(AchievementsGroup,
		              iTween.Hash("delay", 0.650f,
		            "position", GameObject.Find("CloseMenu2Target").transform.localPosition,
		            "islocal", true,
		            "easetype", iTween.EaseType.easeInOutCubic,
		            "time", 0.25f));

		iTween.MoveTo(StatsGroup,
		              iTween.Hash("delay", 0.600f,
		            "position", GameObject.Find("CloseMenu3Target").transform.localPosition,
		            "islocal", true,
		            "easetype", iTween.EaseType.easeInOutCubic,
		            "time", 0.25f));

		iTween.MoveTo(HelpGroup,
		              iTween.Hash("delay", 0.550f,
		            "position", GameObject.Find("CloseMenu4Target").transform.localPosition,
		            "islocal", true,
		            "easetype", iTween.EaseType.easeInOutCubic,
		            "time", 0.25f));

		iTween.MoveTo(QuitGroup,
		              iTween.Hash("delay", 0.500f,
		            "position", GameObject.Find("CloseMenu5Target").transform.localPosition,
		            "islocal", true,
		            "easetype", iTween.EaseType.easeInOutCubic,
		            "time", 0.25f,
		            "onstart", "OnMenuUnslideStarted",
		            "onstarttarget", gameObject));

		// fade screen
		StartCoroutine(OnFadeImage(FaderImage, 0, 0.25f));
	}

	void OnMenuUnslideFinished()
	{
		SetActiveMenuButtons(false);
	}

	void OnMenuUnslideStarted()
	{
		SoundManager.instance.PlaySlide1();
	}

	/// <summary>
	/// Each order button votes once per turn with a weight equal to the player's rank. It adds the
	/// rank to its iVotes slot, shows the new total, sends order code 2 to the server and pays rank
	/// EXP. Stopping OnBlinkImage keeps last turn's result blink from overwriting the pressed
	/// highlight.
	/// </summary>
	public void OnUpButtonPressed()
	{
		if(!bVoted)
		{
			iVotes[2] += iPlayerRank;
			SetVotesText(UpButtonText, iVotes[2]);

			bVoted = true;
			
			NetworkManager.instance.OnSendOrder(iTeam, iTurn, 2, iPlayerRank, iPlayerScore);

			LaunchExperience(
				iPlayerRank,
				UpButtonText.transform.position,
				RankGroup.transform.position,
				1.0F,
				1.0F,
				1
			);

			StopCoroutine("OnBlinkImage");
			
			OrderButtonPressed(UpImage);

			CheckForMostVotedTexts();
		}
	}

	/// <summary>
	/// Same as the up button, with slot and order code 3.
	/// </summary>
	public void OnDownButtonPressed()
	{
		if(!bVoted)
		{
			iVotes[3] += iPlayerRank;
			SetVotesText(DownButtonText, iVotes[3]);
			
			bVoted = true;
			
			NetworkManager.instance.OnSendOrder(iTeam, iTurn, 3, iPlayerRank, iPlayerScore);
			LaunchExperience(
				iPlayerRank,
				DownButtonText.transform.position,
				RankGroup.transform.position,
				1.0F,
				1.0F,
				1
			);

			StopCoroutine("OnBlinkImage");
			
			OrderButtonPressed(DownImage);

			CheckForMostVotedTexts();
		}
	}

	/// <summary>
	/// Same pattern with slot and order code 0.
	/// </summary>
	public void OnLeftButtonPressed()
	{
		if(!bVoted)
		{
			iVotes[0] += iPlayerRank;
			SetVotesText(LeftButtonText, iVotes[0]);
			
			bVoted = true;
			
			NetworkManager.instance.OnSendOrder(iTeam, iTurn, 0, iPlayerRank, iPlayerScore);
			LaunchExperience(
				iPlayerRank,
				LeftButtonText.transform.position,
				RankGroup.transform.position,
				1.0F,
				1.0F,
				1
			);
			
			StopCoroutine("OnBlinkImage");
			
			OrderButtonPressed(LeftImage);

			CheckForMostVotedTexts();
		}
	}

	/// <summary>
	/// Same pattern with slot and order code 1.
	/// </summary>
	public void OnRightButtonPressed()
	{
		if(!bVoted)
		{
			iVotes[1] += iPlayerRank;
			SetVotesText(RightButtonText, iVotes[1]);
			
			bVoted = true;
			
			NetworkManager.instance.OnSendOrder(iTeam, iTurn, 1, iPlayerRank, iPlayerScore);
			LaunchExperience(
				iPlayerRank,
				RightButtonText.transform.position,
				RankGroup.transform.position,
				1.0F,
				1.0F,
				1
			);
			
			StopCoroutine("OnBlinkImage");
			
			OrderButtonPressed(RightImage);

			CheckForMostVotedTexts();
		}
	}

	/// <summary>
	/// The wait and both fire texts stay blank until someone chooses them, because ResetTurn blanks
	/// them and OnRefreshVotes skips zero totals. A blank text therefore restarts the tally at the
	/// player's rank instead of adding to iVotes[4]. Order code 4.
	/// </summary>
	public void OnWaitButtonPressed()
	{
		if(!bVoted)
		{
			int order_value = (WaitButtonText.text.Length > 0) ? iVotes[4] + iPlayerRank : iPlayerRank;
			iVotes[4] = order_value;
			SetVotesText(WaitButtonText, order_value);
			
			bVoted = true;
			
			NetworkManager.instance.OnSendOrder(iTeam, iTurn, 4, iPlayerRank, iPlayerScore);
			LaunchExperience(
				iPlayerRank,
				WaitButtonText.transform.position,
				RankGroup.transform.position,
				1.0F,
				1.0F,
				1
			);
			
			StopCoroutine("OnBlinkImage");
			
			OrderButtonPressed(WaitImage);

			CheckForMostVotedTexts();
		}
	}

	/// <summary>
	/// Marks the fire vote for the battle-experience check in OnTankOrders. Slot and order code 5,
	/// with the same blank-text rule as wait.
	/// </summary>
	public void OnFireNormalButtonPressed()
	{
		if(!bVoted)
		{
			bVotedForFire = true;

			int order_value = (FireNormalButtonText.text.Length > 0) ? iVotes[5] + iPlayerRank : iPlayerRank;
			iVotes[5] = order_value;
			SetVotesText(FireNormalButtonText, order_value);
			
			bVoted = true;
			
			NetworkManager.instance.OnSendOrder(iTeam, iTurn, 5, iPlayerRank, iPlayerScore);
			LaunchExperience(
				iPlayerRank,
				FireNormalButtonText.transform.position,
				RankGroup.transform.position,
				1.0F,
				1.0F,
				1
			);
			
			StopCoroutine("OnBlinkImage");
			
			OrderButtonPressed(FireNormalImage);

			CheckForMostVotedTexts();
		}
	}

	/// <summary>
	/// Accepted only when fFireHeavyTime is exactly 4, a value that only OnSetTurn's server value
	/// produces. Slot and order code 6.
	/// </summary>
	public void OnFireHeavyButtonPressed()
	{
		if(!bVoted && fFireHeavyTime == 4)
		{
			bVotedForFire = true;

			int order_value = (FireHeavyButtonText.text.Length > 0) ? iVotes[6] + iPlayerRank : iPlayerRank;
			iVotes[6] = order_value;
			SetVotesText(FireHeavyButtonText, order_value);
			
			bVoted = true;
			
			NetworkManager.instance.OnSendOrder(iTeam, iTurn, 6, iPlayerRank, iPlayerScore);
			LaunchExperience(
				iPlayerRank,
				FireHeavyButtonText.transform.position,
				RankGroup.transform.position,
				1.0F,
				1.0F,
				1
			);

			StopCoroutine("OnBlinkImage");

			OrderButtonPressed(FireHeavyImage);

			CheckForMostVotedTexts();
		}
	}

	/// <summary>
	/// bExpButtonsActive blocks any further purchase until OnExpPackReceived or OnExpPackCancelled
	/// sets it again.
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
	/// Disconnects from the game first and starts the purchase 0.3 seconds later. The store answers
	/// through OnExpPackReceived or OnExpPackCancelled, and both reconnect.
	/// </summary>
	IEnumerator OnGetExpPack(int type)
	{
		NetworkManager.instance.OnDisconnect();
		yield return new WaitForSeconds(0.3f);

		if(type == 1)
		{
			Soomla.Store.Store.instance.Purchase10kPack();
		}
		else if(type == 2)
		{
			Soomla.Store.Store.instance.Purchase35kPack();
		}
		else if(type == 3)
		{
			Soomla.Store.Store.instance.Purchase150kPack();
		}
	}

	/// <summary>
	/// Maps the three known item ids to 10000, 35000 or 150000 EXP and shows an alert. An unknown
	/// id adds 0 EXP, but the remaining steps still run. Any completed purchase also sets
	/// AdsRemoved, which OnFinishGame checks before preparing or showing ads. The level connection
	/// is then rebuilt by reopening the socket and repeating Start's three requests.
	/// </summary>
	public void OnExpPackReceived(string itemId)
	{
		int iPackExp = 0;

		if(string.Compare(itemId, "10k_pack") == 0)
		{
			iPackExp = 10000;
			AlertManager.instance.PopAlert("Congratulations! You've gained 10000 <color=#96f363>EXP</color>!", 0);
		}
		else if(string.Compare(itemId, "35k_pack") == 0)
		{
			iPackExp = 35000;
			AlertManager.instance.PopAlert("Congratulations! You've gained 35000 <color=#96f363>EXP</color>!", 0);
		}
		else if(string.Compare(itemId, "150k_pack") == 0)
		{
			iPackExp = 150000;
			AlertManager.instance.PopAlert("Congratulations! You've gained 150000 <color=#96f363>EXP</color>!", 0);
		}

		// add experience
		AddExperience(iPackExp);
		OnRefreshRank(true);

		// purchased ads removal
		PlayerPrefs.SetInt("AdsRemoved", 1);
		PlayerPrefs.Save();

		// allow further purchase
		bExpButtonsActive = true;

		NetworkManager.instance.OpenSocket();
		NetworkManager.instance.OnConnectToLevel();
		NetworkManager.instance.OnGetGameInfo();
		NetworkManager.instance.OnGetRankings();
	}

	/// <summary>
	/// Cancellation re-enables the buttons and reconnects the same way a completed purchase does,
	/// without touching experience.
	/// </summary>
	public void OnExpPackCancelled()
	{
		bExpButtonsActive = true;
		
		NetworkManager.instance.OpenSocket();
		NetworkManager.instance.OnConnectToLevel();
		NetworkManager.instance.OnGetGameInfo();
		NetworkManager.instance.OnGetRankings();
	}

	/// <summary>
	/// Tells each tank whether it is the enemy from this client's point of view. Team values other
	/// than 1 or 2 send nothing.
	/// </summary>
	public void OnSetTeam(int team)
	{
		if(team == 1)
		{
			hTank1.SendMessage("OnSetEnemy", false);
			hTank2.SendMessage("OnSetEnemy", true);
		}
		else if(team == 2)
		{
			hTank1.SendMessage("OnSetEnemy", true);
			hTank2.SendMessage("OnSetEnemy", false);
		}
	}

	/// <summary>
	/// Starts a new voting turn. It restarts fTime, clears the per-turn kill count and all seven
	/// tallies, and shows 0 on the four move buttons while wait and both fire texts go blank. A
	/// player who did not vote in the finished turn is reported with order code 7; otherwise bVoted
	/// is just cleared. The move and wait buttons and both reload rings regain full colour;
	/// OnTankOrders sets the fire buttons' colour. Stats are redrawn from the cached values so the
	/// turn count updates.
	/// </summary>
	public void ResetTurn()
	{
		fTime = 0;
		iTurnTanksDestroyed = 0;

		SetVotesText(UpButtonText, 0);
		SetVotesText(DownButtonText, 0);
		SetVotesText(LeftButtonText, 0);
		SetVotesText(RightButtonText, 0);
		WaitButtonText.text			= string.Empty;
		FireHeavyButtonText.text	= string.Empty;
		FireNormalButtonText.text	= string.Empty;

		for(int n = 0; n < iVotes.Length; ++n)
			iVotes[n] = 0;

		if(!bVoted)
			NetworkManager.instance.OnSendOrder(iTeam, iTurn, 7, iPlayerRank, iPlayerScore);
		else
			bVoted = false;

		UpImage.color					= cActiveColor;
		DownImage.color					= cActiveColor;
		LeftImage.color					= cActiveColor;
		RightImage.color				= cActiveColor;
		WaitImage.color					= cActiveColor;
		FireNormalProgress.color		= new Color (1.0f, 1.0f, 1.0f, 1.0f);
		FireHeavyProgress.color			= new Color (1.0f, 1.0f, 1.0f, 1.0f);

		CheckForMostVotedTexts();
		SetStats(iStatsTank1Victories, iStatsTank2Victories, iStatsCurrentLevel, iStatsFireCount);
	}

	/// <summary>
	/// After the delay, lights the normal-fire button again unless the player has voted in the
	/// meantime.
	/// </summary>
	IEnumerator OnActivateImage(float time)
	{
		yield return new WaitForSeconds(time);

		if(!bVoted)
			FireNormalImage.color = cActiveColor;
	}

	/// <summary>
	/// Shrinks the parent as the number grows longer, with separate scales for one, two and three
	/// digits. From 1000 up it shows thousands with one decimal at the two-digit scale, so 1234
	/// becomes 1.2k. Negative values use the one-digit scale.
	/// </summary>
	void SetVotesText(Text hText, int value)
	{
		string number = value.ToString();
		Transform tParentTransform = hText.transform.parent.transform;

		if(value < 10)
		{
			tParentTransform.localScale = new Vector3 (0.7326948f, 0.95520926f, 0.73296946f);
		}
		else if(value < 100)
		{
			tParentTransform.localScale = new Vector3 (0.610579f, 0.79600775f, 0.6108079f);
		}
		else if(value < 1000)
		{
			tParentTransform.localScale = new Vector3 (0.4884632f, 0.6368062f, 0.4886463f);
		}
		else if(value >= 1000)
		{
			tParentTransform.localScale = new Vector3(0.610579f, 0.79600775f, 0.6108079f);
			number = (value / 1000.0F).ToString("F1") + "k";
		}

		hText.text = number;
	}

	/// <summary>
	/// Applies one turn's resolved orders to both tanks unless the game is over. Codes 0 to 3 move,
	/// 5 fires, 6 fires a rocket, and 4 sends nothing. Each fire order adds to the shot counter,
	/// and ResetTurn then opens the next turn.
	/// </summary>
	public void OnTankOrders(int iOrder1, int iOrder2)
	{
		if(!bGameFinished)
		{
			// apply orders
			if(iOrder1 < 4)
				hTank1.SendMessage("OnMoveOrder", iOrder1);
			else if(iOrder1 == 5)
				hTank1.SendMessage("OnFireOrder");
			else if(iOrder1 == 6)
				hTank1.SendMessage("OnFireRocketOrder");

			if(iOrder2 < 4)
				hTank2.SendMessage("OnMoveOrder", iOrder2);
			else if(iOrder2 == 5)
				hTank2.SendMessage("OnFireOrder");
			else if(iOrder2 == 6)
				hTank2.SendMessage("OnFireRocketOrder");

			// count fire counter
			if(iOrder1 == 5 || iOrder1 == 6)
				++ iStatsFireCount;
			if(iOrder2 == 5 || iOrder2 == 6)
				++ iStatsFireCount;

			ResetTurn();

			// player voted for battle, set achievement if tank hit enemy
			bAllowBattleExperience = false;

			// Battle experience for the turn now starting is allowed only if the player voted fire
			// and their own tank's resolved order was a fire. bVotedForFire is then cleared for
			// the new turn.
			if(iTeam == 1)
			{
				// player tank 1 hit tank 2
				if(bVotedForFire)
				{
					if(iOrder1 == 5 || iOrder1 == 6)
					{
						bAllowBattleExperience = true;

						++ iStatsPlayerShots;
					}
				}
			}
			else if(iTeam == 2)
			{
				// player tank 2 hit tank 1
				if(bVotedForFire)
				{
					if(iOrder2 == 5 || iOrder2 == 6)
					{
						bAllowBattleExperience = true;

						++ iStatsPlayerShots;
					}
				}
			}

			bVotedForFire = false;

			int order = -1;
			if(iTeam == 1)
				order = iOrder1;
			else if(iTeam == 2)
				order = iOrder2;

			// Blinks the button of the order the player's team carried out. A normal shot empties
			// its ring and arms the reload sound; a rocket restarts fFireHeavyTime at 0.
			if(order == 0)
				StartCoroutine("OnBlinkImage", LeftImage);
			else if(order == 1)
				StartCoroutine("OnBlinkImage", RightImage);
			else if(order == 2)
				StartCoroutine("OnBlinkImage", UpImage);
			else if(order == 3)
				StartCoroutine("OnBlinkImage", DownImage);
			else if(order == 4)
				StartCoroutine("OnBlinkImage", WaitImage);
			else if(order == 5)
			{
				FireNormalProgress.fillAmount = 0.0F;
				bNormalReloadedSound = false;

				StartCoroutine("OnBlinkImageAndDeactivate", FireNormalImage);
			}
			else if(order == 6)
			{
				fFireHeavyTime = 0.0f;
				bHeavyReloadedSound = false;

				StartCoroutine("OnBlinkImageAndDeactivate", FireHeavyImage);
			}

			// seal the buttons
			if(FireNormalProgress.fillAmount == 1.0f)
			{
				// The normal-fire button is lit only if its ring is full. Otherwise it is dimmed,
				// and OnActivateImage lights it again after 1 second unless the player has voted.
				// Heavy fire is lit only at exactly 4.
				FireNormalImage.color = cActiveColor;
			}
			else
			{
				FireNormalImage.color = cInactiveColor;
				StartCoroutine(OnActivateImage(1.0f));
			}

			if(fFireHeavyTime == 4)
			{
				FireHeavyImage.color = cActiveColor;
			}
			else
			{
				FireHeavyImage.color = cInactiveColor;
			}

			SoundManager.instance.PlayOrder();
		}
	}

	/// <summary>
	/// ID indexes iBricksStatus, so it must be below the number of Bricks-tagged objects found at
	/// startup. The 0 goes out in the next moderator snapshot.
	/// </summary>
	public void OnBrickDestroyed(int ID)
	{
		iBricksStatus[ID] = 0;
	}

	public int GetTeam()
	{
		return iTeam;
	}

	public int GetPlayerRank()
	{
		return iPlayerRank;
	}

	/// <summary>
	/// Applies the server's level snapshot. A brick array of a different length is ignored;
	/// otherwise the received array replaces iBricksStatus, and each "Brick n" object found by name
	/// is hidden or shown. A positive game_state ends the round with that winning team; otherwise
	/// both tanks are placed with the final flag true, and each is spawned if its s flag is 1. The
	/// score and bar are set in both cases, and the controls overlap check is queued.
	/// </summary>
	public void OnSetLevel(int tank_1_x, int tank_1_z, int tank_1_r, int tank_1_s, int tank_2_x, int tank_2_z, int tank_2_r, int tank_2_s, int[] bricks, int tanks_score, int game_state)
	{
		if(iBricksStatus.Length == bricks.Length)
		{
			iBricksStatus = bricks;
			
			for(int n = 0; n < iBricksStatus.Length; ++n)
			{
				string iBrickName = "Brick " + n;
				GameObject hBrick = GameObject.Find(iBrickName);
				if(hBrick != null)
				{
					if(iBricksStatus[n] == 0)
					{
						GameObject.Find(iBrickName).GetComponent<BrickWall>().OnHide();
					}
					else
					{
						GameObject.Find(iBrickName).GetComponent<BrickWall>().OnShow();
					}
				}
			}
		}

		// check for game end
		if(game_state > 0)
		{
			// disconnect loop
			NetworkManager.instance.OnDisconnect();

print("Runda zakończona!");

			OnFinishGame(game_state);
		}
		else
		{
			hTank1.GetComponent<TankController>().OnSetTransform(tank_1_x, tank_1_z, tank_1_r, true);
			hTank2.GetComponent<TankController>().OnSetTransform(tank_2_x, tank_2_z, tank_2_r, true);
			
			if(tank_1_s == 1)
				OnSpawnTank(1);
			if(tank_2_s == 1)
				OnSpawnTank(2);
		}
		
		iTanksScore = tanks_score;
		hBar.SendMessage("SetValue", (iTanksScore / (float) iTanksMaxScore));
		
		StartCoroutine("CheckControlsOverlaying");
	}

	/// <summary>
	/// Records the map as played for achievements.
	/// </summary>
	public void OnSetLevelNumber(int level)
	{
		Achievements.instance.OnMapPlayed(level);
	}

	/// <summary>
	/// Receives the new turn number, the player counts and each tank's heavy reload time; only the
	/// value for the player's team is used. Counts below 1000 are shown as they are and larger ones
	/// as thousands with one decimal: 1 gives "1 player" and 1500 gives "1.5k players".
	/// </summary>
	public void OnSetTurn(int iNewTurn, int iTeam1Players, int iTeam2Players, int iFireHeavyTank1, int iFireHeavyTank2)
	{
		iTurn = iNewTurn;

		iTeam1PlayersCount = iTeam1Players;
		iTeam2PlayersCount = iTeam2Players;

		// save players count for later use
		string iPlayerText = (iTeam1Players == 1) ? " player" : " players";
		string iPlayersCount = (iTeam1Players < 1000) ? iTeam1Players.ToString() : (iTeam1Players / 1000.0F).ToString("F1") + "k";
		Tank1BarText.text = iPlayersCount + iPlayerText;

		iPlayerText = (iTeam2Players == 1) ? " player" : " players";
		iPlayersCount = (iTeam2Players < 1000) ? iTeam2Players.ToString() : (iTeam2Players / 1000.0F).ToString("F1") + "k";
		Tank2BarText.text = iPlayersCount + iPlayerText;

		// reload appropriate heavy time
		int iHeavyTimeApplied = 0;
		if(iTeam == 1)
			iHeavyTimeApplied = iFireHeavyTank1;
		else if(iTeam == 2)
			iHeavyTimeApplied = iFireHeavyTank2;

		// respawns
		if(bFreshStart)
		{
			// The first call in the scene spawns both tanks and takes the server's heavy time. It
			// also fades out the loading image and hints, turns bloom on, starts the ambient sound
			// and shows the two team balloons.
			OnSpawnTank(1);
			OnSpawnTank(2);
			bFreshStart = false;

			fFireHeavyTime = iHeavyTimeApplied;
			bHeavyReloadedSound = false;

			// fade loading image & the helper text
			StartCoroutine(OnFadeImage(LoadingImage, 0.0f, 0.125f));
			StartCoroutine(OnFadeGroup(Hints, 0.0f, 0.100f));

			Camera.main.SendMessage("OnTurnBloomON");

			SoundManager.instance.PlayGameAmbient();

			StartCoroutine(LaunchSceneBalloon("Democracy", 1, hTank1, 1.0f));
			StartCoroutine(LaunchSceneBalloon("Freedom", 2, hTank2, 1.0f));
		}
		else if(fFireHeavyTime < iHeavyTimeApplied || fFireHeavyTime - iHeavyTimeApplied > 0.25f)
		{
			// sometimes client heavy counter is different from the server one
			// this is a simple workaround
			fFireHeavyTime = iHeavyTimeApplied;
			// The resync happens when the client is behind the server, or ahead by more than 0.25:
			// at 2.6 against 2 it snaps to 2, while at 2.2 it keeps its own value. Clearing the
			// flag lets the reload sound play again once the value passes 3.815.
			bHeavyReloadedSound = false;
		}
	}

	/// <summary>
	/// Whichever of OnSetTurn or OnSetModerator arrives first performs the initial spawn; the first
	/// OnSetTurn still starts the round.
	/// </summary>
	public void OnSetModerator(int iMod)
	{
		// A value of 1 lets Update send one environment snapshot after 3.5 seconds of the turn;
		// Update then sets it back to 0.
		iModerator = iMod;

		if(bFreshStart)
		{
			OnSpawnTank(1);
			OnSpawnTank(2);
		}
	}

	/// <summary>
	/// Overwrites the tallies with the server's totals for the current turn only. Votes for other
	/// turns are ignored, but the highlight is still recomputed. Wait and fire totals of 0 leave
	/// their texts and slots as they were, so a blank text stays blank.
	/// </summary>
	public void OnRefreshVotes(int iVoteTurn, int order_0, int order_1, int order_2, int order_3, int order_4, int order_5, int order_6)
	{
		if(iVoteTurn == iTurn)
		{
			SetVotesText(LeftButtonText, order_0);
			iVotes[0] = order_0;
			
			SetVotesText(RightButtonText, order_1);
			iVotes[1] = order_1;
			
			SetVotesText(UpButtonText, order_2);
			iVotes[2] = order_2;
			
			SetVotesText(DownButtonText, order_3);
			iVotes[3] = order_3;

			if(order_4 > 0)
			{
				SetVotesText(WaitButtonText, order_4);
				iVotes[4] = order_4;
			}
			
			if(order_5 > 0)
			{
				SetVotesText(FireNormalButtonText, order_5);
				iVotes[5] = order_5;
			}
			
			if(order_6 > 0)
			{
				SetVotesText(FireHeavyButtonText, order_6);
				iVotes[6] = order_6;
			}
		}

		CheckForMostVotedTexts();
	}

	/// <summary>
	/// Splits the seven button texts by tally for Update's styling. Every slot equal to the highest
	/// tally is most-voted, so ties share the highlight, and when all tallies are 0 every text
	/// counts as most-voted. Example: tallies 3,5,5,0,0,0,0 highlight right and up.
	/// </summary>
	public void CheckForMostVotedTexts()
	{
		hMostVotedTexts.Clear();
		hLeastVotedTexts.Clear();
		
		// check for highest vote
		int iHighestVote = 0;
		for(int n = 0; n < iVotes.Length; ++n)
		{
			if(iVotes[n] > iHighestVote)
				iHighestVote = iVotes[n];
		}
		
		for(int n = 0; n < iVotes.Length; ++n)
		{
			if(iHighestVote == 0 || iVotes[n] == iHighestVote)
			{
				if(n == 0)
					hMostVotedTexts.Add(LeftButtonText);
				else if(n == 1)
					hMostVotedTexts.Add(RightButtonText);
				else if(n == 2)
					hMostVotedTexts.Add(UpButtonText);
				else if(n == 3)
					hMostVotedTexts.Add(DownButtonText);
				else if(n == 4)
					hMostVotedTexts.Add(WaitButtonText);
				else if(n == 5)
					hMostVotedTexts.Add(FireNormalButtonText);
				else if(n == 6)
					hMostVotedTexts.Add(FireHeavyButtonText);
			}
			else
			{
				if(n == 0)
					hLeastVotedTexts.Add(LeftButtonText);
				else if(n == 1)
					hLeastVotedTexts.Add(RightButtonText);
				else if(n == 2)
					hLeastVotedTexts.Add(UpButtonText);
				else if(n == 3)
					hLeastVotedTexts.Add(DownButtonText);
				else if(n == 4)
					hLeastVotedTexts.Add(WaitButtonText);
				else if(n == 5)
					hLeastVotedTexts.Add(FireNormalButtonText);
				else if(n == 6)
					hLeastVotedTexts.Add(FireHeavyButtonText);
			}
		}
	}

	/// <summary>
	/// Fills the top four rows of each team's list: on the finish screen when final is 1, and on
	/// the stats page otherwise. A name of x blanks its row. Other rows take their rank from column
	/// 1 through int.Parse, which throws on non-numeric text, and their symbol from floor(rank / 5)
	/// clamped to 0..9. The player's place is stored for the finish rewards.
	/// </summary>
	public void SetRankings(int final, int player_place, string[,] tank_1_ranking, string[,] tank_2_ranking)
	{
		GameObject iTank1RankingList;
		GameObject iTank2RankingList;

		if(final == 1)
		{
			FinishGroup.SetActive(true);

			iTank1RankingList = GameObject.Find("FinishDemocracyList");
			iTank2RankingList = GameObject.Find("FinishFreedomList");
		}
		else
		{
			iTank1RankingList = GameObject.Find("StatsDemocracyList");
			iTank2RankingList = GameObject.Find("StatsFreedomList");

		}

		iStatsPlayerPlace = player_place;

		// set tank 1 list
		for(int n = 0; n < 4; ++n)
		{
			string iName = tank_1_ranking[n, 0];
			string iPosition = "" + (n+1);

			if(iName == "x")
			{
				iTank1RankingList.transform.Find("Player" + iPosition + "Item/RankImage").GetComponent<Image>().color			= new Color(1.0f, 1.0f, 1.0f, 0.0f);
				iTank1RankingList.transform.Find("Player" + iPosition + "Item/PlayerNameText").GetComponent<Text>().text		= string.Empty;
				iTank1RankingList.transform.Find("Player" + iPosition + "Item/PositionText").GetComponent<Text>().text			= string.Empty;
			}
			else
			{
				int iSymbol = (int) Mathf.Clamp(Mathf.Floor(int.Parse(tank_1_ranking[n, 1]) / 5.0f), 0, 9);
				iTank1RankingList.transform.Find("Player" + iPosition + "Item/RankImage").GetComponent<Image>().color			= new Color(1.0f, 1.0f, 1.0f, 1.0f);
				iTank1RankingList.transform.Find("Player" + iPosition + "Item/RankImage").GetComponent<Image>().overrideSprite	= RankSprites[iSymbol];
				iTank1RankingList.transform.Find("Player" + iPosition + "Item/PlayerNameText").GetComponent<Text>().text		= iName;
				iTank1RankingList.transform.Find("Player" + iPosition + "Item/PositionText").GetComponent<Text>().text			= iPosition;
			}
		}
		
		// set tank 2 list
		for(int n = 0; n < 4; ++n)
		{
			string iName = tank_2_ranking[n, 0];
			string iPosition = "" + (n+1);
			
			if(iName == "x")
			{
				iTank2RankingList.transform.Find("Player" + iPosition + "Item/RankImage").GetComponent<Image>().color		= new Color(1.0f, 1.0f, 1.0f, 0.0f);
				iTank2RankingList.transform.Find("Player" + iPosition + "Item/PlayerNameText").GetComponent<Text>().text	= string.Empty;
				iTank2RankingList.transform.Find("Player" + iPosition + "Item/PositionText").GetComponent<Text>().text		= string.Empty;
			}
			else
			{
				int iSymbol = (int) Mathf.Clamp(Mathf.Floor(int.Parse(tank_2_ranking[n, 1]) / 5.0f), 0, 9);
				iTank2RankingList.transform.Find("Player" + iPosition + "Item/RankImage").GetComponent<Image>().color			= new Color(1.0f, 1.0f, 1.0f, 1.0f);
				iTank2RankingList.transform.Find("Player" + iPosition + "Item/RankImage").GetComponent<Image>().overrideSprite	= RankSprites[iSymbol];
				iTank2RankingList.transform.Find("Player" + iPosition + "Item/PlayerNameText").GetComponent<Text>().text		= iName;
				iTank2RankingList.transform.Find("Player" + iPosition + "Item/PositionText").GetComponent<Text>().text			= iPosition;
			}
		}

		// set player pos
		if(player_place > 4)
		{
			// A player outside the top four appears in row 5 of their own list, which takes the
			// place of row 4, and row 5 of the other list is hidden. Otherwise both lists show row
			// 4 and hide row 5.
			int iSymbol = (int) Mathf.Clamp(Mathf.Floor(iPlayerRank / 5.0f), 0, 9);

			if(iTeam == 1)
			{
				iTank1RankingList.transform.Find("Player5Item").GetComponent<CanvasGroup>().alpha									= 1.0f;
				iTank1RankingList.transform.Find("Player5Item/RankImage").GetComponent<Image>().color								= new Color (1.0f, 1.0f, 1.0f, 1.0f);
				iTank1RankingList.transform.Find("Player5Item/RankImage").GetComponent<Image>().overrideSprite						= RankSprites[iSymbol];
				iTank1RankingList.transform.Find("Player5Item/PlayerNameText").GetComponent<Text>().text							= PlayerPrefs.GetString("player_name");
				iTank1RankingList.transform.Find("Player5Item/PositionText").GetComponent<Text>().text								= "" + player_place;
				iTank1RankingList.transform.Find("Player4Item").GetComponent<CanvasGroup>().alpha									= 0.0f;
				iTank2RankingList.transform.Find("Player5Item").GetComponent<CanvasGroup>().alpha									= 0.0f;
			}
			else if(iTeam == 2)
			{
				iTank2RankingList.transform.Find("Player5Item").GetComponent<CanvasGroup>().alpha									= 1.0f;
				iTank2RankingList.transform.Find("Player5Item/RankImage").GetComponent<Image>().color								= new Color (1.0f, 1.0f, 1.0f, 1.0f);
				iTank2RankingList.transform.Find("Player5Item/RankImage").GetComponent<Image>().overrideSprite						= RankSprites[iSymbol];
				iTank2RankingList.transform.Find("Player5Item/PlayerNameText").GetComponent<Text>().text							= PlayerPrefs.GetString("player_name");
				iTank2RankingList.transform.Find("Player5Item/PositionText").GetComponent<Text>().text								= "" + player_place;
				iTank2RankingList.transform.Find("Player4Item").GetComponent<CanvasGroup>().alpha									= 0.0f;
				iTank1RankingList.transform.Find("Player5Item").GetComponent<CanvasGroup>().alpha									= 0.0f;
			}
		}
		else
		{
			iTank2RankingList.transform.Find("Player4Item").GetComponent<CanvasGroup>().alpha										= 1.0f;
			iTank1RankingList.transform.Find("Player4Item").GetComponent<CanvasGroup>().alpha										= 1.0f;
			iTank2RankingList.transform.Find("Player5Item").GetComponent<CanvasGroup>().alpha										= 0.0f;
			iTank1RankingList.transform.Find("Player5Item").GetComponent<CanvasGroup>().alpha										= 0.0f;
		}
	}

	/// <summary>
	/// Writes the two stats columns and caches the values, so ResetTurn can redraw them with the
	/// new turn number. Total games includes the round in progress: 3 and 4 victories show 8. The
	/// map label puts N0.0 before the number, so map 3 shows N0.03.
	/// </summary>
	public void SetStats(int tank_1_victories, int tank_2_victories, int current_level, int fire_counter)
	{
		GameObject.Find("StatsInfoLeftContentText").GetComponent<Text>().text =
			"<color=#8290bc>DEMOCRACY</color> VICTORIES: " + tank_1_victories + "\n" +
			"CURRENT TURN: " + iTurn + "\n" +
			"TOTAL GAMES: " + (tank_1_victories + tank_2_victories + 1);

		GameObject.Find("StatsInfoRightContentText").GetComponent<Text>().text =
			"<color=#c75b5b>FREEDOM</color> VICTORIES: " + tank_2_victories + "\n" +
			"CURRENT MAP: N0." + "0" + current_level + "\n" +
			"SHOTS FIRED: " + fire_counter;

		iStatsTank1Victories	= tank_1_victories;
		iStatsTank2Victories	= tank_2_victories;
		iStatsCurrentLevel		= current_level;
		iStatsFireCount			= fire_counter;

		hChatManager.SetStats(tank_1_victories, tank_2_victories, tank_1_victories + tank_2_victories + 1);
	}

	public void OnReceiveChat(string message_chat)
	{
		hChatManager.OnReceiveChat(message_chat);
	}

	/// <summary>
	/// Shows progress within the current rank as the EXP above 120*rank^2 over the span to the next
	/// rank; rank 3 with 1200 EXP shows 120 / 840. The next rank is capped at 50, and at rank 50
	/// the text is hidden and the bar is full. The rank title uses the same symbol index as the
	/// sprite, from 0 for Private up to 9 for Marshal.
	/// </summary>
	public void OnRefreshPlayerProfile()
	{
		// set colors of rank bar, experience and speed
		int iLevelMin = (int) Mathf.Pow(iPlayerRank, 2) * 120;
		int iLevelMax = (int) Mathf.Pow(Mathf.Min(iPlayerRank + 1, 50), 2) * 120;

		if(iPlayerRank < 50)
			PanelPlayerGroup.transform.Find("ExpText").GetComponent<Text>().text							= iPlayerExperience - iLevelMin + " / " + (iLevelMax - iLevelMin) + " <color=#96f363>EXP</color>";
		else
			PanelPlayerGroup.transform.Find("ExpText").GetComponent<Text>().enabled							= false;

		PanelPlayerGroup.transform.Find("PlayerStatus/StatusProgress").GetComponent<Image>().fillAmount		= iPlayerRank < 50 ? Mathf.Clamp01(((float) (iPlayerExperience - iLevelMin)) / (iLevelMax - iLevelMin)) : 1.0f;
		PanelPlayerGroup.transform.Find("VotingPowerText").GetComponent<Text>().text						= "<color=#b2b2b2>YOUR VOTING POWER: </color>" + iPlayerRank;
		PanelPlayerGroup.transform.Find("PlayerStatus/LevelStatusText").GetComponent<Text>().text			= "LV." + iPlayerRank;
		
		// calculate the symbol
		int iSymbol = (int) Mathf.Clamp(Mathf.Floor(iPlayerRank / 5.0f), 0, 9);
		PanelPlayerGroup.transform.Find("PlayerStatus/RankStatusImage").GetComponent<Image>().overrideSprite	= RankSprites[iSymbol];
		
		// calculate the name
		string sRankName = "";
		if(iSymbol == 9)			sRankName = "Marshal";
		else if(iSymbol == 8)		sRankName = "General";
		else if(iSymbol == 7)		sRankName = "Brigadier";
		else if(iSymbol == 6)		sRankName = "Colonel";
		else if(iSymbol == 5)		sRankName = "Major";
		else if(iSymbol == 4)		sRankName = "Captain";
		else if(iSymbol == 3)		sRankName = "Lieut";
		else if(iSymbol == 2)		sRankName = "Sergeant";
		else if(iSymbol == 1)		sRankName = "Corporal";
		else						sRankName = "Private";

		PanelPlayerGroup.transform.Find("PlayerStatus/NameStatusText").GetComponent<Text>().text				= sRankName + " " + PlayerPrefs.GetString("player_name");
	}

	/// <summary>
	/// Same calculations as OnRefreshPlayerProfile, written to the finish screen's summary bar and
	/// without the EXP text.
	/// </summary>
	public void OnRefreshFinishPlayerStatus()
	{
		// set colors of rank bar, experience and speed
		int iLevelMin = (int) Mathf.Pow(iPlayerRank, 2) * 120;
		int iLevelMax = (int) Mathf.Pow(Mathf.Min(iPlayerRank + 1, 50), 2) * 120;

		GameObject.Find("FinishSummaryBarContent").transform.Find("PlayerStatus/StatusProgress").GetComponent<Image>().fillAmount	= iPlayerRank < 50 ? Mathf.Clamp01(((float) (iPlayerExperience - iLevelMin)) / (iLevelMax - iLevelMin)) : 1.0f;
		GameObject.Find("FinishSummaryBarContent").transform.Find("PlayerStatus/LevelStatusText").GetComponent<Text>().text			= "LV." + iPlayerRank;
		
		// calculate the symbol
		int iSymbol = (int) Mathf.Clamp(Mathf.Floor(iPlayerRank / 5.0f), 0, 9);
		GameObject.Find("FinishSummaryBarContent").transform.Find("PlayerStatus/RankStatusImage").GetComponent<Image>().overrideSprite	= RankSprites[iSymbol];
		
		// calculate the name
		string sRankName = "";
		if(iSymbol == 9)			sRankName = "Marshal";
		else if(iSymbol == 8)		sRankName = "General";
		else if(iSymbol == 7)		sRankName = "Brigadier";
		else if(iSymbol == 6)		sRankName = "Colonel";
		else if(iSymbol == 5)		sRankName = "Major";
		else if(iSymbol == 4)		sRankName = "Captain";
		else if(iSymbol == 3)		sRankName = "Lieut";
		else if(iSymbol == 2)		sRankName = "Sergeant";
		else if(iSymbol == 1)		sRankName = "Corporal";
		else						sRankName = "Private";
		
		GameObject.Find("FinishSummaryBarContent").transform.Find("PlayerStatus/NameStatusText").GetComponent<Text>().text				= sRankName + " " + PlayerPrefs.GetString("player_name");
	}

	/// <summary>
	/// Pulses the grey level between 0.7 and 1.0 once per second, with the phase shifted by 0.3π,
	/// until the text's own object is deactivated.
	/// </summary>
	IEnumerator OnShine(Text text)
	{
		float time = 0;

		while(text.gameObject.activeSelf)
		{
			time += Time.deltaTime;

			float shining = Mathf.Sin(time * Mathf.PI * 2.0F - 0.9424779F) * 0.15F + 0.15F;
			text.color = new Color(0.7f + shining, 0.7f + shining, 0.7f + shining, 1.0f);

			yield return null;
		}
	}

	public void OnFinishQuitButtonPressed()
	{
		StartCoroutine("OnBackToMenu");

		StartCoroutine("OnEnlightImage", GameObject.Find("FinishQuitGroup").GetComponentInChildren<Image>());
		SoundManager.instance.PlayClick1();
	}

	public void OnFinishPlayButtonPressed()
	{
		StartCoroutine("OnRejoinLevel");

		StartCoroutine("OnEnlightImage", GameObject.Find("FinishPlayGroup").GetComponentInChildren<Image>());
		SoundManager.instance.PlayClick1();
	}

	/// <summary>
	/// Ends the round on the client. Unless a purchase removed ads, it asks the Ads component to
	/// prepare its second ad type when the first is not ready. It then sets bGameFinished, which
	/// moves OnRefreshRank and the level-up balloon to the finish screen and blocks OnTankOrders,
	/// and it enters the menu state.
	/// </summary>
	public void OnFinishGame(int iWinningTeam)
	{
		// prepare chartboost or admob
		if(PlayerPrefs.GetInt("AdsRemoved", 0) == 0)
		{
			Ads iAds = GameObject.Find("Ads").GetComponent<Ads>();

			if(!iAds.IsChartboostPrepared())
				iAds.OnPrepareAdmob();
		}

		bGameFinished = true;
		// With bMenu true, SetActiveMenuButtons(true) acts, and any later SetActiveControls(true)
		// does not.
		bMenu = true;

		SetActiveMenuButtons(true);

		StartCoroutine(OnFadeImage(FaderImage, 0.5f, 0.25f));

		// StopAllCoroutines cancels every coroutine on this behaviour, including the fade just
		// started, so the same fade is started again after the slide-out tweens.
		StopAllCoroutines();
		
		// All menu and control tweens are stopped before every group, the score bar included,
		// slides away with short staggered delays.
		iTween.Stop(TankControlsGroup);
		iTween.Stop(ChatBar);
		iTween.Stop(AchievementsGroup);
		iTween.Stop(StatsGroup);
		iTween.Stop(HelpGroup);
		iTween.Stop(QuitGroup);
		iTween.Stop(MenuSelectorGroup);

		SetActivePanelGroup(false);
		SoundManager.instance.PlaySlide1();

		iTween.MoveTo(TankControlsGroup,
		              iTween.Hash("delay", 0.000f,
		            "position", GameObject.Find("CloseControlsTarget").transform.localPosition,
		            "islocal", true,
		            "easetype", iTween.EaseType.easeInOutCubic,
		            "time", 0.25f));
		
		iTween.MoveTo(ChatBar,
		              iTween.Hash("delay", 0.000f,
		            "position", GameObject.Find("CloseChatTarget").transform.localPosition,
		            "islocal", true,
		            "easetype", iTween.EaseType.easeInOutCubic,
		            "time", 0.25f));

		iTween.MoveTo(GameObject.Find("Bar"),
		              iTween.Hash("delay", 0.000f,
		            "position", GameObject.Find("CloseBarTarget").transform.localPosition,
		            "islocal", true,
		            "easetype", iTween.EaseType.easeInOutCubic,
		            "time", 0.25f));

		iTween.MoveTo(RankGroup,
		              iTween.Hash("delay", 0.200f,
		            "position", GameObject.Find("CloseMenu1Target").transform.localPosition,
		            "islocal", true,
		            "easetype", iTween.EaseType.easeInOutCubic,
		            "time", 0.25f));
		
		iTween.MoveTo(AchievementsGroup,
		              iTween.Hash("delay", 0.150f,
		            "position", GameObject.Find("CloseMenu2Target").transform.localPosition,
		            "islocal", true,
		            "easetype", iTween.EaseType.easeInOutCubic,
		            "time", 0.25f));
		
		iTween.MoveTo(StatsGroup,
		              iTween.Hash("delay", 0.100f,
		            "position", GameObject.Find("CloseMenu3Target").transform.localPosition,
		            "islocal", true,
		            "easetype", iTween.EaseType.easeInOutCubic,
		            "time", 0.25f));
		
		iTween.MoveTo(HelpGroup,
		              iTween.Hash("delay", 0.050f,
		            "position", GameObject.Find("CloseMenu4Target").transform.localPosition,
		            "islocal", true,
		            "easetype", iTween.EaseType.easeInOutCubic,
		            "time", 0.25f));

		iTween.MoveTo(QuitGroup,
		              iTween.Hash("delay", 0.000f,
		            "position", GameObject.Find("CloseMenu5Target").transform.localPosition,
		            "islocal", true,
		            "easetype", iTween.EaseType.easeInOutCubic,
		            "time", 0.25f));

		// fade screen
		StartCoroutine(OnFadeImage(FaderImage, 0.5f, 0.25f));
		StartCoroutine(LaunchFinishScreen(iWinningTeam));
	}

	/// <summary>
	/// Plays the finish sequence and pays the round rewards. It hides the losing team's art, picks
	/// a random brag line and fills the summary texts. It then waits one frame so the text's
	/// RectTransform width is laid out before measuring it.
	/// </summary>
	IEnumerator LaunchFinishScreen(int iWinningTeam)
	{
		// was the team a pacifist? achiev if so
		if(iTanksDestroyed == 0)
			Achievements.instance.OnFinishedAsPacifist();

		FinishGroup.SetActive(true);

		// set rank bar status
		OnRefreshFinishPlayerStatus();
		
		GameObject FinishQuitGroup		= GameObject.Find("FinishQuitGroup");
		FinishQuitGroup.transform.localScale = new Vector3(0.0F, 0.0F, 0.0F);
		GameObject FinishPlayGroup		= GameObject.Find("FinishPlayGroup");
		FinishPlayGroup.transform.localScale = new Vector3(0.0F, 0.0F, 0.0F);
		FinishGroup.transform.localScale = new Vector3(7.4F, 0.0F, 1.0F);

		GameObject FinishSummaryBarContent = GameObject.Find("FinishSummaryBarContent");
		GameObject FinishVictoryBarContent = GameObject.Find("FinishVictoryBarContent");

		// prepare variables
		if(iWinningTeam == 1) // dem-win
		{
			FinishVictoryBarContent.transform.Find("FreedomImage").gameObject.SetActive(false);
			FinishVictoryBarContent.transform.Find("VictoryLogoGroup/FreedomImage").gameObject.SetActive(false);
			FinishVictoryBarContent.transform.localPosition = new Vector3(-1800, 0, 0);
			
			GameObject.Find("FinishTank2Background").SetActive(false);
			FinishQuitGroup.transform.Find("FinishQuitTank2Background").gameObject.SetActive(false);
			FinishPlayGroup.transform.Find("FinishPlayTank2Background").gameObject.SetActive(false);

			string[] Brags = new string[]{
				"Heavy democracy has been delivered on time!",
				"That was a piece of electoral cake!",
				"All your oil are belong to us!",
				"Oh, we're so going to run for office now!"
			};

			FinishVictoryBarContent.transform.Find("VictoryContentText").GetComponent<Text>().text = Brags[Random.Range(0, Brags.Length)];
		}
		else if(iWinningTeam == 2) // free-win
		{
			FinishVictoryBarContent.transform.Find("DemocracyImage").gameObject.SetActive(false);
			FinishVictoryBarContent.transform.Find("VictoryLogoGroup/DemocracyImage").gameObject.SetActive(false);
			FinishVictoryBarContent.transform.localPosition = new Vector3(-1800, 0, 0);

			GameObject.Find("FinishTank1Background").SetActive(false);
			FinishQuitGroup.transform.Find("FinishQuitTank1Background").gameObject.SetActive(false);
			FinishPlayGroup.transform.Find("FinishPlayTank1Background").gameObject.SetActive(false);

			string[] Brags = new string[]{
				"We can't hear you over how free We are!",
				"Another victory for us, comrades!",
				"Now, we'll paint the moon red!",
				"Sorry for the long round, take this Free potato!"
			};

			FinishVictoryBarContent.transform.Find("VictoryContentText").GetComponent<Text>().text = Brags[Random.Range(0, Brags.Length)];
		}

		GameObject.Find("FinishSummaryLeftContentText").GetComponent<Text>().text = "YOUR SCORE: " + iPlayerScore + " <color=#96f363>EXP</color>" + "\n" + "SHOTS FIRED: " + iStatsPlayerShots;
		GameObject.Find("FinishSummaryRightContentText").GetComponent<Text>().text = "YOUR ORDERS: " + iStatsPlayerOrders + "\n" + "TOTAL TURNS: " + iTurn;

		// let ui to update
		yield return null;

		GameObject VictoryContentText = FinishVictoryBarContent.transform.Find("VictoryContentText").gameObject;
		float VictoryContentTextWidth = VictoryContentText.GetComponent<RectTransform>().rect.width;
		VictoryContentText.SetActive(false);

		Vector3 VictoryContentPosition = VictoryContentText.transform.localPosition;
		// The team image starts to the left of the text by 3.15 times the text width plus 1433
		// units. The victory bar later scrolls to the negated x over 5 seconds.
		VictoryContentPosition.x = VictoryContentPosition.x - VictoryContentTextWidth * 3.15000F - 733 - 700;
		VictoryContentPosition.y = -2;
		if(iWinningTeam == 1) // dem-win
		{
			FinishVictoryBarContent.transform.Find("DemocracyImage").transform.localPosition = VictoryContentPosition;
			SoundManager.instance.PlayDemocracyWin();
		}
		else
		{
			FinishVictoryBarContent.transform.Find("FreedomImage").transform.localPosition = VictoryContentPosition;
			SoundManager.instance.PlayFreedomWin();
		}

		// drop down the group
		iTween.ScaleTo(FinishGroup, iTween.Hash("delay", 0.0F, "scale", new Vector3(7.4F, 4.5F, 1.0F), "easetype", iTween.EaseType.easeOutElastic, "time", 0.75F));
		yield return new WaitForSeconds(0.3F);

		// move victory bar
		iTween.MoveTo(FinishVictoryBarContent, iTween.Hash("position", new Vector3(0, 0, 0), "islocal", true, "easetype", iTween.EaseType.easeOutElastic, "time", 0.75f));
		yield return new WaitForSeconds(0.75F);

		// calculate first score
		int iExpAmount = 25;
		// First reward: 100 EXP if the player's team won, 25 otherwise.
		if(iWinningTeam == iTeam)
			iExpAmount = 100;

		// get top object from the group
		Vector3 FinishVictoryBarContentPosition = FinishVictoryBarContent.transform.Find("VictoryLogoGroup").transform.position;
		FinishVictoryBarContentPosition.x += 1.5F;

		if(iWinningTeam == 1) // dem-win
			StartCoroutine("OnEnlightImage", FinishVictoryBarContent.transform.Find("VictoryLogoGroup/DemocracyImage").GetComponent<Image>());
		if(iWinningTeam == 2) // free-win
			StartCoroutine("OnEnlightImage", FinishVictoryBarContent.transform.Find("VictoryLogoGroup/FreedomImage").GetComponent<Image>());

		LaunchExperience(
			iExpAmount,
			FinishVictoryBarContentPosition,
			GameObject.Find("MainCanvas").transform.TransformPoint(new Vector3(0, -90, 0)),
			1.0F,
			0.75F,
			1
		);

		// wait for the experience
		yield return new WaitForSeconds(1.25F);

		// calculate final score
		iExpAmount = 10;
		// Placement reward: 1000, 500, 250 or 125 EXP for places 1 to 4, and 10 otherwise.
		// Top-four rewards are scaled by lerp(0.1, 1, teamPlayers / 100): second place on a
		// 40-player team gets 500 * 0.46 = 230.
		if(iStatsPlayerPlace == 1)
			iExpAmount = 1000;
		else if(iStatsPlayerPlace == 2)
			iExpAmount = 500;
		else if(iStatsPlayerPlace == 3)
			iExpAmount = 250;
		else if(iStatsPlayerPlace == 4)
			iExpAmount = 125;

		if(iExpAmount > 10)
		{
			if(iTeam == 1)
				iExpAmount = (int) (iExpAmount * Mathf.Lerp(0.1F, 1.0F, Mathf.Clamp01(iTeam1PlayersCount / 100.0F)));
			else if(iTeam == 2)
				iExpAmount = (int) (iExpAmount * Mathf.Lerp(0.1F, 1.0F, Mathf.Clamp01(iTeam2PlayersCount / 100.0F)));
		}

		string player_place_element = string.Empty;
		if(iTeam == 1)	player_place_element = "FinishDemocracyList";
		if(iTeam == 2)	player_place_element = "FinishFreedomList";
		// The place is clamped to 1..5 to pick a row, so place 0 uses row 1 and any place above 5
		// uses row 5.
		player_place_element = player_place_element + "/Player" + Mathf.Clamp(iStatsPlayerPlace, 1, 5) + "Item";

		Vector3 PlaceExpPosition = FinishGroup.transform.Find(player_place_element + "/PositionText").transform.position;
		PlaceExpPosition.y += 1.0F;
		StartCoroutine("OnEnlightImage", FinishGroup.transform.Find(player_place_element).GetComponent<Image>());

		LaunchExperience(
			iExpAmount,
			PlaceExpPosition,
			GameObject.Find("MainCanvas").transform.TransformPoint(new Vector3(0, -90, 0)),
			0.75F,
			0.5F,
			1
		);

		if(iWinningTeam == iTeam)
			Achievements.instance.OnRoundWon();

		// Places 1 to 3 count toward the platform achievement, and place 1 also counts for
		// finishing first. The round-won achievement needs the player's team to win.
		if(iStatsPlayerPlace > 0 && iStatsPlayerPlace < 4)
		{
			Achievements.instance.OnPlatformScored();

			if(iStatsPlayerPlace == 1)
				Achievements.instance.OnFinishedFirst();
		}

		// Saves PlayerPrefs, including the experience written by the two rewards.
		PlayerPrefs.Save();

		yield return new WaitForSeconds(0.75F);

		// move victory bar below and then par, stop at y=0
		iTween.MoveTo(FinishVictoryBarContent, iTween.Hash(
			"position", new Vector3(-VictoryContentPosition.x, 0, 0),
			"islocal", true,
			"easetype", iTween.EaseType.linear,
			"time", 5.0F)
		             );

		// show victory logo
		VictoryContentText.SetActive(true);

		yield return new WaitForSeconds(2.0F);

		// move summary bar out to half
		iTween.MoveTo(FinishSummaryBarContent, iTween.Hash("position", new Vector3(-100, 0, 0), "islocal", true, "easetype", iTween.EaseType.easeInOutCubic, "time", 1.0F));

		yield return new WaitForSeconds(3.0F);

		// show close buttons!
		iTween.ScaleTo(FinishQuitGroup, iTween.Hash("scale", new Vector3(1.0F, 1.0F, 1.0F), "easetype", iTween.EaseType.easeOutElastic, "time", 0.5F));
		iTween.ScaleTo(FinishPlayGroup, iTween.Hash("scale", new Vector3(1.0F, 1.0F, 1.0F), "easetype", iTween.EaseType.easeOutElastic, "time", 0.5F));

		// wait for close buttons to scale in
		yield return new WaitForSeconds(0.6F);

		// launch advertisement video!
		if(PlayerPrefs.GetInt("AdsRemoved", 0) == 0)
		{
			// Shows an ad only if no purchase has set AdsRemoved, using the first ad type when it
			// is ready and the second otherwise.
			Ads iAds = GameObject.Find("Ads").GetComponent<Ads>();
			
			if(iAds.IsChartboostPrepared())
				iAds.OnShowChartboost();
			else
				iAds.OnShowAdmob();
		}
	}
}
