/*
 * Drives the menu and the gameplay camera through the Engine host. Taps call named handlers, Run
 * advances time in 1/30 s frames, and the checks read positions, parents, texts, preferences, and
 * reported sounds and URLs. GameMenuTests opens the same panels from the rank button inside a
 * game.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityStandardAssets.ImageEffects;
using Xunit;

public class MenuTests : GameTest
{
	static Vector3 Local(string name) { return GameObject.Find(name).transform.localPosition; }

	[Fact]
	public void TheMenuInterfaceOpensItsPagesAndCloses()
	{
		StartGame(false);
		// Right after the tap, the buttons group can no longer be found. The 0.7 s run lets the
		// slide-in finish, so each group sits on its OpenMenu target marker.
		Engine.Tap("Menu", "OpenMenuButtonPressed", null);
		Assert.Null(GameObject.Find("MenuButtonsGroup"));
		Run(0.7f);
		Near(Local("OpenMenu1Target"), Local("RankGroup"));
		Near(Local("OpenMenu4Target"), Local("AboutGroup"));
		// While the menu is open, the panel is moved under MenuGroup and scaled up. After closing,
		// it is back under OffscreenUI.
		Assert.Equal("MenuGroup", GameObject.Find("PanelGroup").transform.parent.name);
		Near(new Vector3(7.4f, 4.5f, 1f), GameObject.Find("PanelGroup").transform.localScale);
		Assert.Contains("sound: Slide1", Engine.Reports);

		// No frames run between these taps and the checks, so a page switch places its panels at
		// once: the chosen page at the origin and the player page 200 units to the right.
		Engine.Tap("Menu", "OnStatsButtonPressed", null);
		Near(Vector3.zero, Local("PanelStatsGroup"));
		Near(new Vector3(200, 0, 0), Local("PanelPlayerGroup"));
		Engine.Tap("Menu", "OnAboutButtonPressed", null);
		Engine.Tap("Menu", "OnAboutEmailButtonPressed", null);
		Near(Vector3.zero, Local("PanelAboutGroup"));
		Assert.Contains(Engine.Reports, r => r.StartsWith("open URL: mailto:"));

		// Read before closing, so that after a second of close tweens the rank group's position
		// can be compared with this marker.
		Vector3 closed = Local("CloseMenu1Target");
		Engine.Tap("Menu", "OnCloseMenuPressed", null);
		Run(1f);
		Assert.NotNull(GameObject.Find("MenuButtonsGroup"));
		Assert.Null(GameObject.Find("AchievementsGroup"));
		Near(closed, Local("RankGroup"));
		Assert.Equal("OffscreenUI", GameObject.Find("PanelGroup").transform.parent.name);

		Engine.Tap("Menu", "QuitButtonPressed", null);
		Run(0.5f);
		Assert.True(Engine.HasQuit);
		NoErrors();
	}

	[Fact]
	public void ClosingOnTheAboutPageSendsTheSelectorBackToTheAboutButton()
	{
		StartGame(false);
		Engine.Tap("Menu", "OpenMenuButtonPressed", null);
		Run(0.7f);
		Engine.Tap("Menu", "OnAboutButtonPressed", null);
		// Taken while the about page is selected; after closing, the selector must settle on this
		// world position.
		Vector3 about = GameObject.Find("AboutGroup").transform.position;

		Engine.Tap("Menu", "OnCloseMenuPressed", null);
		Run(0.6f);
		Near(about, GameObject.Find("MenuSelectorGroup").transform.position);
	}

	[Fact]
	public void EachMenuLoadShowsANewHintAndTheGameShowsTheStoredOne()
	{
		StartGame(false);
		int first = PlayerPrefs.GetInt("HintIndex");
		// Each reload must store a HintIndex that differs from the one before it. Twelve reloads
		// check this over many steps, not that the index grows.
		for(int n = 0; n < 12; n++)
		{
			int last = PlayerPrefs.GetInt("HintIndex");
			Application.LoadLevel("Menu");
			Run(0.1f);
			Assert.NotEqual(last, PlayerPrefs.GetInt("HintIndex"));
		}
		string hint = Text("HintText");
		Application.LoadLevel("Gameplay");
		Run(0.1f);
		Assert.Equal(hint, Text("Hints/HintText"));
		NoErrors();
	}

	[Fact]
	public void TheCameraFramesTheScreenFlickersItsBloomAndShakes()
	{
		Engine.SetScreen(1024, 768, 0);
		OpenGameplay();
		Transform camera = GameObject.Find("MainCamera").transform;
		BloomOptimized bloom = camera.GetComponent<BloomOptimized>();
		Vector3 rest = GameObject.Find("cameraHelper").transform.position;
		Assert.Equal(-6.67f, Vector3.Dot(rest - new Vector3(4.5f, 11, -4), camera.forward), 2);
		Assert.True(bloom.intensity < -4.5f);

		camera.SendMessage("OnTurnBloomON");
		// Sixty samples are taken 0.1 s apart. Each must stay between 0.55 and 0.95, and a spread
		// above 0.02 shows the intensity keeps changing.
		float[] flicker = Enumerable.Range(0, 60).Select(i => { Run(0.1f); return bloom.intensity; }).ToArray();
		Assert.All(flicker, f => Assert.InRange(f, 0.55f, 0.95f));
		Assert.True(flicker.Max() - flicker.Min() > 0.02f);

		camera.SendMessage("OnHardShake");
		Run(0.1f);
		// The shake moves the camera off its rest position, and 1.1 s later it is back within 0.01
		// of it.
		Assert.NotEqual(rest, camera.position);
		Run(1f);
		Assert.True(Vector3.Distance(rest, camera.position) < 0.01f);
		NoErrors();
	}

	[Fact]
	public void BloomFadesOutWhenFramesAreSlow()
	{
		OpenGameplay();
		BloomOptimized bloom = GameObject.Find("MainCamera").GetComponent<BloomOptimized>();
		GameObject.Find("MainCamera").SendMessage("OnTurnBloomON");
		// Frames of 0.1 s, three times the usual length, make the camera switch bloom off. Turned
		// on again under the same slow frames, its intensity stays at or below zero.
		Engine.Run(2f, 0.1f);

		Assert.False(bloom.enabled);
		GameObject.Find("MainCamera").SendMessage("OnTurnBloomON");
		Engine.Run(0.5f, 0.1f);
		Assert.True(bloom.intensity <= 0);
	}
}

public class GameMenuTests : GameTest
{
	[Fact]
	public void TheRankButtonOpensTheMenuWithItsPagesHelpAndQuit()
	{
		StartGame();
		Play(1);
		Engine.Tap("Gameplay", "OnCloseHelpPressed", null);
		Run(0.5f);
		Assert.Null(GameObject.Find("HelpPanelGroup"));

		// Opening the menu in a game hides the tank controls, moves the panel under MainCanvas and
		// shows a balloon asking for a name.
		Engine.Tap("Gameplay", "OnRankButtonPressed", null);
		Run(1f);
		Assert.Null(GameObject.Find("TankControlsGroup"));
		Assert.Equal("MainCanvas", GameObject.Find("PanelGroup").transform.parent.name);
		Assert.Single(TextsOf("BalloonText: Tap to set your name!"));

		Engine.Tap("Gameplay", "OnAchievementsButtonPressed", null);
		Near(Vector3.zero, GameObject.Find("PanelAcheivementsGroup").transform.localPosition);
		Engine.Tap("Gameplay", "OnStatsButtonPressed", null);
		Near(Vector3.zero, GameObject.Find("PanelStatsGroup").transform.localPosition);

		// Help from the menu returns to the game. After 1.5 s the help panel is fully opaque, the
		// controls are back and the panel is under Gameplay again.
		Engine.Tap("Gameplay", "OnHelpButtonPressed", null);
		Run(1.5f);
		Assert.Equal(1f, GameObject.Find("HelpPanelGroup").GetComponent<CanvasGroup>().alpha);
		Assert.NotNull(GameObject.Find("TankControlsGroup"));
		Assert.Equal("Gameplay", GameObject.Find("PanelGroup").transform.parent.name);

		Engine.Tap("Gameplay", "OnRankButtonPressed", null);
		Run(1f);
		Engine.Tap("Gameplay", "OnQuitButtonPressed", null);
		RunUntil(() => Application.loadedLevel == 1);
		NoErrors();
	}

	[Fact]
	public void AShortNameIsNotStoredAndSaysSo()
	{
		OpenGameplay();
		Engine.Tap("Gameplay", "OnSetPlayerNameButtonPressed", null);
		Engine.Step(Frame);
		Engine.Type("a!b");
		Engine.Step(Frame);
		Engine.CloseKeyboard(true);
		Engine.Step(Frame);

		Assert.Equal("Guest", PlayerPrefs.GetString("player_name"));
		Assert.Single(TextsOf("BalloonText: Your name is too short!"));
		Run(2.5f);
		Assert.Empty(TextsOf("BalloonText"));
	}
}
