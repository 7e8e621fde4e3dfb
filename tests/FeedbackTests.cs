/*
 * A vote from 479 experience crosses the first rank bar. The level-up sound plays at once, while
 * rank 2, the empty progress bar and the stored level appear only after the 1.2 s run.
 */
using UnityEngine;
using Xunit;

public class FeedbackTests : GameTest
{
	[Fact]
	public void AVoteThatCrossesARankLevelsUpWhenItsExpReachesTheRankBar()
	{
		OpenGameplay(479);
		Assert.Equal("1", Text("RankText"));

		Engine.Tap("Gameplay", "OnWaitButtonPressed", null);
		Assert.Contains("sound: LevelUp at volume 0.95", Engine.Reports);
		Assert.Equal("1", Text("RankText"));
		Run(1.2f);
		Assert.Equal("2", Text("RankText"));
		Assert.Equal(0f, Image("RankProgress").fillAmount);
		Assert.Single(TextsOf("BalloonText: level up!"));
		Assert.Equal(2, PlayerPrefs.GetInt("achievement_level"));
		NoErrors();
	}
}
