using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The game as the host runs it: the real layouts and scripts, the server stand-in on loopback.
public abstract class GameTest : IDisposable
{
	protected const float Frame = 1f / 30f;
	protected GameServer Server;
	readonly string prefs = Path.Combine(Path.GetTempPath(), "tanks-test-" + Guid.NewGuid() + ".txt");

	protected GameTest()
	{
		Engine.Reset(prefs);
		Engine.Output = _ => { };
		Engine.ErrorOutput = _ => { };
		Engine.SetScreen(1280, 720, 0);
		Engine.SetRandomSeed(1);
	}

	public void Dispose()
	{
		if(NetworkManager.instance != null)
			NetworkManager.instance.OnDisconnect();
		Server?.Stop();
		File.Delete(prefs);
	}

	// Scene 0 up to the menu, with the server stand-in (turns only by Server.Turn()) when asked.
	protected void StartGame(bool withServer = true)
	{
		if(withServer)
		{
			Server = new GameServer(0, 0) { Log = _ => { } };
			Server.Start();
		}
		Engine.LoadScene("Preloader");
		NetworkManager.instance.iPort = withServer ? Server.Port : 1;
		Engine.Step(Frame);
		Engine.Step(Frame);
		Assert.Equal(1, Application.loadedLevel);
	}

	// The Gameplay scene as the program loads it, with no server: its orders come from the test.
	protected void OpenGameplay(int experience = 0, int team = 1)
	{
		StartGame(false);
		PlayerPrefs.SetInt("team", team);
		PlayerPrefs.SetInt("player_experience", experience);
		Application.LoadLevel("Gameplay");
		Run(0.1f);
	}

	// Lets the store stand-in answer paid for this call only.
	protected static void Paid(System.Action purchase)
	{
		Soomla.Store.Store.instance.bPaid = true;
		try
		{
			purchase();
			Run(0.4f);
		}
		finally
		{
			Soomla.Store.Store.instance.bPaid = false;
		}
	}

	// Picks a team in the menu, waits for the Gameplay scene and its first turn.
	protected void Play(int team)
	{
		Engine.Tap("Menu", "PlayButtonPressed", team.ToString());
		RunUntil(() => Application.loadedLevel == 2 && GameplayManager.instance != null);
		Engine.Step(Frame);
		Thread.Sleep(50);
		Server.Turn();
		RunUntil(() => Text("Tank1BarText").EndsWith("player") || Text("Tank1BarText").EndsWith("players"));
	}

	// Runs frames until the condition holds, giving the network threads time; fails after 5 s.
	protected static void RunUntil(Func<bool> condition)
	{
		Stopwatch clock = Stopwatch.StartNew();
		while(!condition())
		{
			Assert.True(clock.ElapsedMilliseconds < 5000, "timed out");
			Engine.Step(Frame);
			Thread.Sleep(2);
		}
	}

	// Gives the server's threads time to handle what was just sent.
	protected static void Settle() { Thread.Sleep(300); }

	protected static void Run(float seconds) { Engine.Run(seconds, Frame); }

	protected static string Text(string name) { return GameObject.Find(name).GetComponentInChildren<Text>().text; }

	protected static Image Image(string name) { return GameObject.Find(name).GetComponent<Image>(); }

	protected static T Field<T>(object target, string name)
	{
		return (T) target.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public).GetValue(target);
	}

	protected static TankController Tank(int n) { return GameObject.Find("Tank" + n + "(Clone)").GetComponent<TankController>(); }

	protected static string[] TextsOf(string prefix) { return Engine.ScreenTexts().Where(t => t.Contains(prefix)).ToArray(); }

	protected static void Near(Vector3 expected, Vector3 actual)
	{
		Assert.True(Vector3.Distance(expected, actual) < 1e-3f, "expected " + expected + ", got " + actual);
	}

	protected static void NoErrors() { Assert.Empty(Engine.Errors); }
}

// Another player on the server stand-in, speaking its line protocol directly.
public sealed class Peer : IDisposable
{
	readonly System.Net.Sockets.TcpClient client;
	readonly StreamWriter writer;
	readonly StreamReader reader;

	public Peer(int port)
	{
		client = new System.Net.Sockets.TcpClient("127.0.0.1", port) { ReceiveTimeout = 3000 };
		writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
		reader = new StreamReader(client.GetStream());
	}

	public void Send(string line) { writer.WriteLine(line); }

	// The lines up to the first that starts with the prefix, that one last.
	public List<string> Until(string prefix)
	{
		List<string> lines = new List<string>();
		string line;
		while((line = reader.ReadLine()) != null)
		{
			lines.Add(line);
			if(line.StartsWith(prefix))
				break;
		}
		return lines;
	}

	public string Next(string prefix) { return Until(prefix).Last(); }

	public void Dispose() { client.Close(); }
}
