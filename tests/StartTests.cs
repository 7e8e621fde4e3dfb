/*
 * Checks the state right after start: the stored guest name, the status and server stats texts in
 * the menu, and an empty ranking row. Also checks that a first turn starts the round even after a
 * moderator was set.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class StartTests : GameTest
{
	[Fact]
	public void StartStoresGuestAndTheMenuShowsServerStatsAndRankings()
	{
		StartGame();
		RunUntil(() => Text("StatsInfoLeftContentText").Length > 0);
		// The first ranking row must end up empty, with no name and a rank image whose alpha is 0.
		RunUntil(() => Text("StatsDemocracyList/Player1Item/PlayerNameText") == "" && Image("StatsDemocracyList/Player1Item/RankImage").color.a == 0);

		Assert.Equal("Guest", PlayerPrefs.GetString("player_name"));
		Assert.Equal("Private Guest", Text("StatusBar/NameStatusText"));
		Assert.Equal("DEMOCRACY VICTORIES: 0\nCURRENT TURN: 0\nTOTAL GAMES: 1", Text("StatsInfoLeftContentText"));
		Assert.Equal("FREEDOM VICTORIES: 0\nCURRENT MAP: N0.01\nSHOTS FIRED: 0", Text("StatsInfoRightContentText"));
		NoErrors();
	}

	[Fact]
	public void TheFirstTurnStartsTheRoundAlsoAfterAnEarlierModerator()
	{
		OpenGameplay();
		GameplayManager.instance.OnSetModerator(1);
		GameplayManager.instance.OnSetTurn(1, 1, 0, 4, 4);
		Run(1);

		// The round counts as started when no finish screen exists, the loading image is off and
		// the ambient loop is playing.
		Assert.False(GameObject.Find("FinishGroup") != null);
		Assert.False(Image("LoadingImage").enabled);
		Assert.Contains("sound: GameAmbient (loop)", Engine.Reports);
		NoErrors();
	}
}
