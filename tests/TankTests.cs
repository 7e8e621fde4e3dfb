/*
 * Checks tank movement, shooting and hiding by placing tanks with OnSetTransform, giving orders
 * through OnTankOrders, and reading the DemocracyFill image, brick states and tank transforms. The
 * fill shows the round score out of 60 and starts at half, 30, so each expected fill is written as
 * score over 60.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class TankTests : GameTest
{
	static void Place(int tank, int x, int z, int yaw) { Tank(tank).OnSetTransform(x, z, yaw, false); }

	/// <summary>
	/// Running 0.6 seconds after each order lets moves and shots finish before the test reads
	/// positions or the fill.
	/// </summary>
	static void Orders(int order1, int order2)
	{
		GameplayManager.instance.OnTankOrders(order1, order2);
		Run(0.6f);
	}

	[Fact]
	public void VotedShotsDestroyBricksAndTanksAndMoveTheScore()
	{
		StartGame();
		Play(1);
		Place(1, 4, 0, 0);

		Engine.Tap("Gameplay", "OnFireNormalButtonPressed", null);
		Settle();
		Server.Turn();
		// The normal shot from (4,0) facing 0 must clear brick 6, raising the score from 30 to 35
		// and experience to 121 + 50.
		RunUntil(() => GameplayManager.instance.iBricksStatus[6] == 0);
		Assert.Equal(35 / 60f, Image("DemocracyFill").fillAmount, 3);
		Assert.Equal(121 + 50, PlayerPrefs.GetInt("player_experience"));

		Place(1, 0, 2, 180);
		Engine.Tap("Gameplay", "OnFireHeavyButtonPressed", null);
		Settle();
		Server.Turn();
		RunUntil(() => Image("DemocracyFill").fillAmount > 0.7f);
		Run(0.1f);
		Assert.Equal(45 / 60f, Image("DemocracyFill").fillAmount, 3);
		// The heavy shot destroys tank 2 and raises the score from 35 to 45; tank 2 must then
		// report 9,7,180 and achievement_tanks must be 1.
		Assert.Equal(new[] { 9, 7, 180 }, Tank(2).OnGetTransform());
		Assert.Equal(1, PlayerPrefs.GetInt("achievement_tanks"));
		NoErrors();
	}

	[Fact]
	public void EveryBlockerStopsAMove()
	{
		OpenGameplay();
		Place(2, 5, 5, 0);
		(int x, int z, int order)[] blocked = { (2, 2, 2), (1, 5, 1), (5, 4, 2), (9, 0, 1) };
		foreach((int x, int z, int order) in blocked)
		{
			Place(1, x, z, 0);
			Orders(order, 4);
			Assert.Equal(new[] { x, z }, Tank(1).OnGetTransform().Take(2));
		}
		Place(1, 0, 0, 0);
		Orders(1, 4);
		Assert.Equal(new[] { 1, 0, 90 }, Tank(1).OnGetTransform());
		NoErrors();
	}

	[Fact]
	public void AStoneStopsAShotAndAHiddenBrickLetsItPass()
	{
		OpenGameplay();
		Place(1, 2, 4, 0);
		Place(2, 2, 7, 180);
		Orders(5, 4);
		Assert.Equal(0.5f, Image("DemocracyFill").fillAmount);

		// Reloading the level hides brick 0 and resets the score to 30. The same shot now passes
		// through and hits tank 2, raising the score from 30 to 40, while brick 1 stays up.
		GameplayManager.instance.OnSetLevel(2, 0, 0, 0, 2, 4, 180, 0, new[] { 0, 1, 1, 1, 1, 1, 1, 1 }, 30, 0);
		Run(0.6f);
		Orders(5, 4);
		Assert.Equal(40 / 60f, Image("DemocracyFill").fillAmount, 3);
		Assert.Equal(1, GameplayManager.instance.iBricksStatus[1]);
		NoErrors();
	}

	[Fact]
	public void GrassHidesOnlyASilentEnemyAndScoresMore()
	{
		OpenGameplay();
		GameplayManager.instance.OnSetTurn(1, 1, 1, 4, 4);
		Place(1, 1, 1, 0);
		Place(2, 9, 3, 180);
		Run(0.1f);
		Assert.True(Tank(1).GetComponent<MeshRenderer>().enabled);
		Assert.False(Tank(2).GetComponent<MeshRenderer>().enabled);

		// The silent enemy at (9,3) starts hidden, shows after its own order and hides again
		// within 5 seconds. Hitting it while hidden raises the score from 30 to 45.
		Orders(4, 5);
		Assert.True(Tank(2).GetComponent<MeshRenderer>().enabled);
		Run(5f);
		Assert.False(Tank(2).GetComponent<MeshRenderer>().enabled);

		Place(1, 9, 0, 0);
		Orders(5, 4);
		Assert.Equal(45 / 60f, Image("DemocracyFill").fillAmount, 3);
		NoErrors();
	}

	[Fact]
	public void OnSetLevelSyncsBricksByName()
	{
		OpenGameplay();
		// Bricks are matched to array indexes by name: first indexes 1 and 7 are hidden, then only
		// 7.
		GameplayManager.instance.OnSetLevel(0, 0, 0, 0, 9, 7, 180, 0, new[] { 1, 0, 1, 1, 1, 1, 1, 0 }, 30, 0);
		Assert.False(GameObject.Find("Brick 1").GetComponent<MeshRenderer>().enabled);
		Assert.False(GameObject.Find("Brick 7").GetComponent<MeshRenderer>().enabled);

		GameplayManager.instance.OnSetLevel(0, 0, 0, 0, 9, 7, 180, 0, new[] { 1, 1, 1, 1, 1, 1, 1, 0 }, 30, 0);
		Assert.True(GameObject.Find("Brick 1").GetComponent<MeshRenderer>().enabled);
		Assert.False(GameObject.Find("Brick 7").GetComponent<MeshRenderer>().enabled);
		NoErrors();
	}

	[Fact]
	public void TheRoundEndsWhenTheScoreReaches60Or0()
	{
		OpenGameplay();
		Place(1, 4, 0, 0);
		GameplayManager.instance.OnSetLevel(4, 0, 0, 0, 9, 7, 180, 0, new[] { 1, 1, 1, 1, 1, 1, 1, 1 }, 55, 0);
		Orders(5, 4);
		// From 55, a scoring shot reaches 60 and iRoundState becomes 1. From 5, the enemy's shot
		// brings the score to 0, giving state 2 and an empty fill.
		Assert.Equal(1, Field<int>(GameplayManager.instance, "iRoundState"));

		Place(2, 5, 7, 180);
		GameplayManager.instance.OnSetLevel(4, 0, 0, 0, 5, 7, 180, 0, new[] { 1, 1, 1, 1, 1, 1, 0, 1 }, 5, 0);
		Orders(4, 5);
		Assert.Equal(2, Field<int>(GameplayManager.instance, "iRoundState"));
		Assert.Equal(0f, Image("DemocracyFill").fillAmount);
	}
}
