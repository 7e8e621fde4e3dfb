using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityStandardAssets.ImageEffects;
using Xunit;

public class NetworkTests : GameTest
{
	[Fact]
	public void PlayJoinsTheLevelAndTheFirstTurnSpawnsBothTanks()
	{
		StartGame();
		Play(2);
		Run(1.2f);

		Assert.Equal(2, PlayerPrefs.GetInt("team"));
		Assert.True(Tank(1).GetComponent<MeshRenderer>().enabled && Tank(2).GetComponent<MeshRenderer>().enabled);
		Assert.False(Image("LoadingImage").enabled);
		Assert.Null(GameObject.Find("Hints"));
		Assert.Contains("sound: GameAmbient (loop)", Engine.Reports);
		Assert.True(GameObject.Find("MainCamera").GetComponent<BloomOptimized>().intensity > 0.3f);
		Assert.Contains("PopBalloon(Clone)/BalloonText: Democracy", Engine.ScreenTexts());
		Assert.Contains("PopBalloon(Clone)/BalloonText: Freedom", Engine.ScreenTexts());
		NoErrors();
	}

	[Fact]
	public void AVoteCountsOnceAndComesBackAsTheTeamsTally()
	{
		StartGame();
		Play(1);
		using Peer mate = new Peer(Server.Port);
		// Waiting for the level| reply makes sure the server has taken the join before the player
		// votes, so the mate receives the votes line.
		mate.Send("join|1|Mate|3");
		mate.Next("level|");

		// Down after Up leaves the tallies at one and zero, so only the first vote in the turn
		// counts.
		Engine.Tap("Gameplay", "OnUpButtonPressed", null);
		Engine.Tap("Gameplay", "OnDownButtonPressed", null);
		Assert.Equal("1", Text("UpButton"));
		Assert.Equal("0", Text("DownButton"));
		Assert.Equal("votes|1|0|0|1|0|0|0|0", mate.Next("votes|"));

		mate.Send("order|1|1|2|3|0");
		RunUntil(() => Text("UpButton") == "4");
		Assert.Equal(121, PlayerPrefs.GetInt("player_experience"));
		Assert.Single(TextsOf("PopExperience(Clone)/ExpText: +1 EXP"));
		Run(1.2f);
		Assert.Contains("sound: GainEXP", Engine.Reports);
		Assert.Empty(TextsOf("PopExperience"));
		NoErrors();
	}

	[Fact]
	public void TheServersOrdersPlayTheTurnAndASilentClientReports7()
	{
		List<string> log = new List<string>();
		StartGame();
		// Replaced after Start with a list guarded by a lock, because the server's threads append
		// to it while the test reads it.
		Server.Log = line => { lock(log) log.Add(line); };
		Play(1);

		Engine.Tap("Gameplay", "OnLeftButtonPressed", null);
		Run(0.1f);
		Settle();
		Assert.Equal(new Color(1, 1, 1, 1), GameObject.Find("LeftText").GetComponent<Text>().color);
		Assert.Equal(new Color(0.556f, 0.607f, 0.776f, 1), GameObject.Find("UpText").GetComponent<Text>().color);

		Server.Turn();
		// The next turn carries out the vote. OnGetTransform's first two values are the tank's x
		// and z, as the environment test below shows with 3,4 giving (3, 0, 4).
		RunUntil(() => Tank(1).OnGetTransform()[0] == 8);
		Assert.Equal(new[] { 8, 7, 270 }, Tank(1).OnGetTransform());
		Assert.Equal(Color.white, Image("LeftImage").color);
		RunUntil(() => TextsOf("PopText(Clone): Turn 2").Length == 1);

		// Nothing is tapped in turn 2, yet the server's log records a vote of 7 for this client in
		// that turn.
		Server.Turn();
		RunUntil(() => TextsOf("PopText(Clone): Turn 3").Length == 1);
		Settle();
		lock(log)
			Assert.Contains("Guest of team 1 voted 7 in turn 2", log);
		Assert.Equal("1 player", Text("Tank1BarText"));
		Assert.Equal("0 players", Text("Tank2BarText"));
		NoErrors();
	}

	[Fact]
	public void TheModeratorsEnvironmentReachesEveryClientAndIsApplied()
	{
		StartGame();
		Play(1);
		using Peer other = new Peer(Server.Port);
		other.Send("join|2|Other|1");
		other.Next("level|");

		Run(3.6f);
		Assert.Equal("env|9,7,180,0/0,0,0,0/11111111/30,0", other.Next("env|"));

		other.Send("env|1|3,4,90,0/0,0,0,0/01111111/45,0");
		// The peer's environment is applied: brick 0's status becomes 0 and the brick is hidden,
		// and after 0.6 s the tank and the democracy fill hold the new values.
		RunUntil(() => GameplayManager.instance.iBricksStatus[0] == 0);
		Run(0.6f);
		Assert.Equal(new[] { 3, 4, 90 }, Tank(1).OnGetTransform());
		Assert.Equal(new Vector3(3, 0, 4), Tank(1).transform.position);
		Assert.False(GameObject.Find("Brick 0").GetComponent<MeshRenderer>().enabled);
		Assert.Equal(0.75f, Image("DemocracyFill").fillAmount);
		NoErrors();
	}

	[Fact]
	public void ChatReachesTheTeamOnlyAndShowsWithTheRankBadge()
	{
		StartGame();
		Play(1);
		using Peer mate = new Peer(Server.Port);
		using Peer foe = new Peer(Server.Port);
		mate.Send("join|1|Mate|7");
		foe.Send("join|2|Foe|1");
		mate.Next("level|");
		foe.Next("level|");

		Engine.Tap("Gameplay", "OnChatButtonPressed", null);
		Engine.Type("hello team! <script>" + new string('x', 60));
		Engine.Step(Frame);
		Engine.CloseKeyboard(true);
		Engine.Step(Frame);
		// The sent text loses its angle brackets and is cut short, keeping 28 of the 60 x's,
		// behind the team and the name Guest.
		Assert.Equal("chat|1:Guest:hello team! script" + new string('x', 28), mate.Next("chat|"));
		// The info| reply marks the end of what the foe has received, so no chat| line before it
		// means the message stayed within team 1.
		foe.Send("info");
		Assert.DoesNotContain(foe.Until("info|"), line => line.StartsWith("chat|"));

		Run(30f);
		mate.Send("chat|1|7|Mate|go left: now");
		RunUntil(() => TextsOf("<color=#8791bd>Mate</color>:  go left: now").Length == 1);
		GameObject message = Engine.ActiveObjects().Last(go => go.name == "ChatMessage(Clone)");
		Assert.Equal("Ranks01_6", message.GetComponentInChildren<Image>().overrideSprite.name);
		NoErrors();
	}

	[Fact]
	public void ANameTypedInGameIsSentLiveAndStored()
	{
		StartGame();
		Play(1);
		Engine.Tap("Gameplay", "OnSetPlayerNameButtonPressed", null);
		Engine.Step(Frame);
		Engine.Type("Ace_7!xyzw");
		Engine.Step(Frame);
		Settle();

		using Peer peer = new Peer(Server.Port);
		peer.Send("rankings");
		// The name goes out while the keyboard is still open. Ace_7!xyzw arrives as Ace7xy, with _
		// and ! removed and cut to six characters, yet the stored name stays Guest until the
		// keyboard closes.
		Assert.StartsWith("rankings|0|0|Ace7xy,1;", peer.Next("rankings|"));
		Assert.Equal("Guest", PlayerPrefs.GetString("player_name"));

		Engine.CloseKeyboard(true);
		Engine.Step(Frame);
		Assert.Equal("Ace7xy", PlayerPrefs.GetString("player_name"));
		Assert.Equal("Private Ace7xy", Text("PanelPlayerGroup/PlayerStatus/NameStatusText"));
		NoErrors();
	}

	[Fact]
	public void StatsAndRankingsShowThePlayersOwnRowOutsideTheTop4()
	{
		Server = new GameServer(0, 0) { Log = _ => { } };
		Server.Start();
		List<Peer> mates = Enumerable.Range(1, 5).Select(i => new Peer(Server.Port)).ToList();
		// Five mates join team 1 with last fields 1, 6, 11, 16 and 21 and send orders ending 100
		// down to 96, all before the game connects.
		for(int i = 0; i < 5; i++)
		{
			mates[i].Send("join|1|Mate" + i + "|" + (5 * i + 1));
			mates[i].Send("order|1|0|4|" + (5 * i + 1) + "|" + (100 - i));
			mates[i].Next("level|");
		}

		Engine.LoadScene("Preloader");
		NetworkManager.instance.iPort = Server.Port;
		Run(0.1f);
		Play(1);
		RunUntil(() => GameObject.Find("StatsDemocracyList/Player5Item").GetComponent<CanvasGroup>().alpha == 1);

		// The fifth row holds Guest at position 6, the player's own row outside the top four. The
		// fourth row stays hidden, and the Freedom list is empty with no team 2 players.
		Assert.Equal("Mate0", Text("StatsDemocracyList/Player1Item/PlayerNameText"));
		Assert.Equal("Ranks01_3", Image("StatsDemocracyList/Player4Item/RankImage").overrideSprite.name);
		Assert.Equal(0, GameObject.Find("StatsDemocracyList/Player4Item").GetComponent<CanvasGroup>().alpha);
		Assert.Equal("Guest", Text("StatsDemocracyList/Player5Item/PlayerNameText"));
		Assert.Equal("6", Text("StatsDemocracyList/Player5Item/PositionText"));
		Assert.Equal("", Text("StatsFreedomList/Player1Item/PlayerNameText"));
		Assert.Contains("CURRENT MAP: N0.01", Text("StatsInfoRightContentText"));
		mates.ForEach(m => m.Dispose());
		NoErrors();
	}

	[Fact]
	public void Server_TiesGoToTheLowerOrderAndRocketsReloadOverFourTurns()
	{
		Server = new GameServer(0, 0) { Log = _ => { } };
		Server.Start();
		using Peer a = new Peer(Server.Port), b = new Peer(Server.Port);
		a.Send("join|1|A|2");
		b.Send("join|1|B|2");
		a.Next("level|");
		b.Next("level|");
		Server.Turn();
		Assert.Equal("orders|4|4", a.Next("orders|"));
		Assert.Equal("turn|1|2|0|4|4", a.Next("turn|"));

		a.Send("order|1|1|1|2|0");
		// One vote for order 1 and one for 6 tie, and the tie goes to the lower, 1. The second
		// votes| read takes the update for b's vote.
		b.Send("order|1|1|6|2|0");
		a.Next("votes|");
		a.Next("votes|");
		Server.Turn();
		Assert.Equal("orders|1|4", a.Next("orders|"));

		b.Send("order|1|2|6|2|0");
		a.Next("votes|");
		Server.Turn();
		// After order 6, the fourth turn field drops from 4 to 0, then rises to 1 a turn later.
		Assert.Equal("orders|6|4", a.Next("orders|"));
		Assert.Equal("turn|3|2|0|0|4", a.Next("turn|"));
		Server.Turn();
		Assert.Equal("turn|4|2|0|1|4", a.Next("turn|"));
	}

	[Fact]
	public void MalformedLinesAreDroppedOnBothSides()
	{
		StartGame();
		Play(1);
		using Peer peer = new Peer(Server.Port);
		peer.Send("nonsense");
		peer.Send("order|1|x");
		peer.Send("join|1|Peer|1");
		peer.Send("env|1|garbage,0");
		peer.Next("env|");

		// The malformed env line reaches the client, which reports dropping it, and a later turn
		// still plays.
		RunUntil(() => Engine.Reports.Contains("dropped a malformed line from the server: env|garbage,0"));
		Server.Turn();
		RunUntil(() => TextsOf("PopText(Clone): Turn 2").Length == 1);
		NoErrors();
	}

	[Fact]
	public void ADroppedServerSendsTheGameBackToTheMenu()
	{
		StartGame();
		Play(1);
		Server.Stop();

		RunUntil(() => Application.loadedLevel == 1);
		Assert.Contains("the game server closed the connection", Engine.Reports);
	}
}
