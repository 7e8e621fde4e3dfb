/*
 * Drives whole rounds through the GameTest harness and checks the results through PlayerPrefs
 * keys, on-screen texts and the Engine.Reports log. Store packs are tapped once without Paid and
 * once inside it, to compare a refused purchase with a granted one. Finished rounds are checked
 * for experience, achievements and ads, either after a networked round with a second Peer or after
 * Finish drives GameplayManager directly. Every expected experience total is written as a 120 base
 * plus what the round or pack adds.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class RoundTests : GameTest
{
	[Fact]
	public void AnUnpaidPackReconnectsAndAPaidOneAddsExpAndRemovesAds()
	{
		List<string> log = new List<string>();
		StartGame();
		// The log list is only touched under its own lock, both in this callback and when it is
		// counted below, so the server callback and the test never use it at once.
		Server.Log = line => { lock(log) log.Add(line); };
		Play(1);
		// Without Paid the pack is refused: the guest is expected to join team 1 a second time,
		// experience stays 0 and the store reports the pack as not paid.
		Engine.Tap("Gameplay", "OnGetExp1ButtonPressed", null);
		Run(0.4f);
		Settle();
		lock(log)
			Assert.Equal(2, log.Count(l => l == "Guest joined team 1"));
		Assert.Equal(0, PlayerPrefs.GetInt("player_experience"));
		Assert.Contains("store: 10k_pack not paid", Engine.Reports);

		// Inside Paid the same button grants 10000 on top of the 120 base, giving 10120, shows
		// rank 9 and sets AdsRemoved to 1.
		Paid(() => Engine.Tap("Gameplay", "OnGetExp1ButtonPressed", null));
		Assert.Equal(10120, PlayerPrefs.GetInt("player_experience"));
		Assert.Equal("Congratulations! You've gained 10000 <color=#96f363>EXP</color>!", Text("AlertText"));
		Assert.Equal("9", Text("RankText"));
		Assert.Equal(9, PlayerPrefs.GetInt("achievement_level"));
		Assert.Equal(1, PlayerPrefs.GetInt("AdsRemoved"));
		// Three seconds later the alert text must be gone from the scene.
		Run(3f);
		Assert.Null(GameObject.Find("AlertText"));
		NoErrors();
	}

	[Fact]
	public void APaidPackInTheMenuAddsExpToTheProfile()
	{
		StartGame(false);
		// 35120 is 35000 from the second pack plus the 120 base, which the menu status bar shows
		// as LV.17.
		Paid(() => Engine.Tap("Menu", "OnGetExp2ButtonPressed", null));
		Assert.Equal(35120, PlayerPrefs.GetInt("player_experience"));
		Assert.Equal("LV.17", Text("StatusBar/LevelStatusText"));
		Assert.Equal(17, PlayerPrefs.GetInt("achievement_level"));
		Assert.Equal(1, PlayerPrefs.GetInt("AdsRemoved"));
	}

	[Fact]
	public void AFinishedRoundRewardsTheWinnerRecordsAchievementsAndPlaysAgain()
	{
		StartGame();
		Play(1);
		using Peer peer = new Peer(Server.Port);
		// A second client joins, waits for the level message, then sends its env line; the test
		// runs until the interstitial is requested.
		peer.Send("join|2|Other|1");
		peer.Next("level|");
		peer.Send("env|1|9,7,180,0/0,0,0,0/11111111/60,1");
		RunUntil(() => Engine.Reports.Contains("ads: AdMob interstitial requested (stand-in)"));
		Assert.Equal("Guest", Text("FinishDemocracyList/Player1Item/PlayerNameText"));
		Run(10f);

		// The expected total is the 120 base plus 100 and 109 earned in this round.
		Assert.Equal(120 + 100 + 109, PlayerPrefs.GetInt("player_experience"));
		Assert.Equal("YOUR SCORE: 0 <color=#96f363>EXP</color>\nSHOTS FIRED: 0", Text("FinishSummaryLeftContentText"));
		Assert.Null(GameObject.Find("FinishFreedomImage"));
		Assert.Contains("sound: DemocracyWin", Engine.Reports);
		Assert.Contains("ads: AdMob interstitial shown (stand-in)", Engine.Reports);
		// Finishing first without destroying a tank completes Victor, Champion and Pacifist, and
		// one map played counts 1 of 5 for Traveller.
		Assert.Equal("Victor: win a round  DONE", Text("Achievement5Text"));
		Assert.Equal("Champion: finish first  DONE", Text("Achievement7Text"));
		Assert.Equal("Pacifist: finish a round without destroying a tank  DONE", Text("Achievement4Text"));
		Assert.Equal("Traveller: play 5 maps  1 / 5", Text("Achievement3Text"));

		// Playing again must close the finish screen and build a new gameplay scene with tank 1; a
		// server turn must then show Turn 1 once and advance the map to N0.02.
		Engine.Tap("Gameplay", "OnFinishPlayButtonPressed", null);
		RunUntil(() => GameObject.Find("FinishGroup") == null && GameplayManager.instance != null && Tank(1) != null);
		Server.Turn();
		RunUntil(() => TextsOf("Turn 1").Length == 1);
		RunUntil(() => Text("StatsInfoRightContentText").Contains("CURRENT MAP: N0.02"));
		NoErrors();
	}

	/// <summary>
	/// Ends a round for the given team, place and player count. OnFinishGame(3 - team) names the
	/// other team, so the local team always loses. AdsRemoved is written before the finish, and
	/// Run(10f) lets the finish sequence play out.
	/// </summary>
	void Finish(int team, int place, int players, bool adsRemoved)
	{
		OpenGameplay(0, team);
		PlayerPrefs.SetInt("AdsRemoved", adsRemoved ? 1 : 0);
		GameplayManager.instance.OnSetTurn(1, players, players, 4, 4);
		string[,] list = { { "A", "1" }, { "B", "1" }, { "C", "1" }, { "D", "1" } };
		GameplayManager.instance.SetRankings(1, place, list, list);
		GameplayManager.instance.OnFinishGame(3 - team);
		Run(10f);
	}

	/// <summary>
	/// Totals are the 120 base, 25 and the place bonus: 2nd of 50 gets 275, 4th of 100 gets 125 and
	/// 7th of 100 gets 10. The podium flag is set only for places below 4, and won stays 0 because
	/// Finish makes the other team win.
	/// </summary>
	[Theory]
	[InlineData(2, 50, 275)]
	[InlineData(4, 100, 125)]
	[InlineData(7, 100, 10)]
	public void ThePlaceBonusScalesWithPlayersForTheTopFour(int place, int players, int bonus)
	{
		Finish(2, place, players, false);
		Assert.Equal(120 + 25 + bonus, PlayerPrefs.GetInt("player_experience"));
		Assert.Equal(place < 4 ? 1 : 0, PlayerPrefs.GetInt("achievement_podium"));
		Assert.Equal(0, PlayerPrefs.GetInt("achievement_won"));
	}

	[Fact]
	public void NoAdWithAdsRemoved()
	{
		// With AdsRemoved set to 1, no report may start with ads:.
		Finish(1, 1, 1, true);
		Assert.DoesNotContain(Engine.Reports, r => r.StartsWith("ads:"));
		NoErrors();
	}

	// The player's rocket destroys the enemy tank below it, or misses while the enemy's rocket
	// destroys the player's own tank.
	[Theory]
	[InlineData(180, 0, 0, 4, 0, 1)]
	[InlineData(0, 3, 2, 6, 1, 0)]
	public void OnlyDestroyingAnEnemyTankIsNoPacifistRound(int yaw, int enemyX, int enemyZ, int enemyOrder, int pacifist, int tanks)
	{
		OpenGameplay();
		GameplayManager.instance.OnSetTurn(1, 1, 1, 4, 4);
		Tank(1).OnSetTransform(0, 2, yaw, false);
		Tank(2).OnSetTransform(enemyX, enemyZ, 270, false);
		Engine.Tap("Gameplay", "OnFireHeavyButtonPressed", null);
		GameplayManager.instance.OnTankOrders(6, enemyOrder);
		Run(0.5f);
		GameplayManager.instance.OnFinishGame(1);
		Run(10f);
		// Destroying the enemy clears pacifist and counts 1 in achievement_tanks; losing only your
		// own tank keeps pacifist at 1 and tanks at 0.
		Assert.Equal(pacifist, PlayerPrefs.GetInt("achievement_pacifist"));
		Assert.Equal(tanks, PlayerPrefs.GetInt("achievement_tanks"));
	}
}

/// <summary>
/// Opens gameplay with 27000 experience, shown as Lieut Guest, and checks that the finish summary
/// repeats that name and that after one second RankGroup sits at the local position of
/// CloseMenu1Target.
/// </summary>
public class FinishScreenTests : GameTest
{
	[Fact]
	public void TheFinishScreenNamesTheRankAsTheProfileAndSlidesTheRankButtonHome()
	{
		OpenGameplay(27000);
		string profile = Text("PanelPlayerGroup/PlayerStatus/NameStatusText");
		GameplayManager.instance.OnFinishGame(2);
		Run(1f);

		Assert.Equal("Lieut Guest", profile);
		Assert.Equal(profile, Text("FinishSummaryBarContent/PlayerStatus/NameStatusText"));
		Near(GameObject.Find("CloseMenu1Target").transform.localPosition, GameObject.Find("RankGroup").transform.localPosition);
	}
}
