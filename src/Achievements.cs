/*
 * Achievement n is index n in all three arrays, each On… handler works out new progress from the
 * stored value, and Record stores it under "achievement_" plus the key and rewrites the page's
 * list. The page's text objects are named "Achievement1Text" through "Achievement7Text", one for
 * each index.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Kept across scenes: each call records its achievement's progress in PlayerPrefs, and the list
/// on the achievements page shows every achievement's state.
/// </summary>
public class Achievements : MonoBehaviour
{
	private string[]									sKeys = { "level", "tanks", "maps", "pacifist", "won", "podium", "first" };
	private string[]									sTitles = {
		"Veteran: reach level 10",
		"Tank hunter: destroy 10 enemy tanks",
		"Traveller: play 5 maps",
		"Pacifist: finish a round without destroying a tank",
		"Victor: win a round",
		"Podium: finish in the top 3",
		"Champion: finish first"
	};
	private int[]										iGoals = { 10, 10, 5, 1, 1, 1, 1 };

	static Achievements									_instance;

	public static Achievements instance
	{
		get
		{
			if(_instance == null)
				_instance = FindObjectOfType<Achievements>();

			return _instance;
		}
	}

	int Progress(int n)
	{
		// A key that was never set reads as 0, so on a first run every achievement starts at zero.
		return PlayerPrefs.GetInt("achievement_" + sKeys[n]);
	}

	void Record(int n, int iProgress)
	{
		PlayerPrefs.SetInt("achievement_" + sKeys[n], iProgress);
		PlayerPrefs.Save();

		OnRefreshList();
	}

	public void OnLevelAchieved(int level)
	{
		// Stores the highest level seen instead of counting calls: reaching 7 after 9 keeps 9.
		Record(0, Mathf.Max(level, Progress(0)));
	}

	public void OnTankDestroyed()
	{
		Record(1, Progress(1) + 1);
	}

	/// <summary>
	/// A map counts once, however often it is joined.
	/// </summary>
	public void OnMapPlayed(int map)
	{
		// Only the map before this one is remembered, so joining the same map twice in a row
		// counts once.
		if(PlayerPrefs.GetInt("achievement_last_map") != map)
		{
			PlayerPrefs.SetInt("achievement_last_map", map);
			Record(2, Progress(2) + 1);
		}
	}

	public void OnFinishedAsPacifist()	{ Record(3, Progress(3) + 1); }
	public void OnRoundWon()			{ Record(4, Progress(4) + 1); }
	public void OnPlatformScored()		{ Record(5, Progress(5) + 1); }
	public void OnFinishedFirst()		{ Record(6, Progress(6) + 1); }

	public void OnRefreshList()
	{
		GameObject hList = GameObject.Find("PanelAcheivementsGroup/AchievementsScrollView");
		// When the page is not open, Find returns null and only the stored progress changes.
		if(hList == null)
			return;

		for(int n = 0; n < sKeys.Length; ++n)
		{
			// Capping lets a count past the goal still show DONE: 12 tanks against a goal of 10
			// gives 10, shown as "DONE", and 3 shows "3 / 10".
			int iProgress = Mathf.Min(Progress(n), iGoals[n]);
			string sState = (iProgress == iGoals[n]) ? "DONE" : iProgress + " / " + iGoals[n];

			hList.transform.Find("Achievement" + (n + 1) + "Text").GetComponent<Text>().text = sTitles[n] + "  " + sState;
		}
	}
}
