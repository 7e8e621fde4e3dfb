// The start: a console host standing in for the Unity player and its device. It takes the screen
// (default 1280 x 720) and the game time of one frame (default 1/30 s) as arguments, loads scene 0,
// runs frames in real time until the game quits, and takes typed commands between frames.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using UnityEngine;

static class Program
{
	static int Main(string[] args)
	{
		float[] device = { 1280, 720, 1f / 30f };
		for(int n = 0; n < args.Length && n < device.Length; ++n)
		{
			if(!float.TryParse(args[n], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out device[n]) || device[n] <= 0)
			{
				Console.WriteLine("usage: Host [width height [frame seconds]]");
				return 1;
			}
		}
		Engine.SetScreen((int) device[0], (int) device[1], Screen.dpi);
		float step = device[2];

		BlockingCollection<string> commands = new BlockingCollection<string>();
		Thread reader = new Thread(() =>
		{
			string line;
			while((line = Console.ReadLine()) != null)
				commands.Add(line);
			commands.Add("quit");
		}) { IsBackground = true };
		reader.Start();

		Console.WriteLine("Democracy vs Freedom (console host). Commands: tap <object> <handler> [argument], wait <seconds>, type <text>, enter, cancel, show [object], quit");
		Engine.LoadScene(Engine.Scenes[0]);

		Stopwatch clock = Stopwatch.StartNew();
		double next = 0, waitUntil = 0;
		while(!Engine.HasQuit)
		{
			int loads = Engine.LoadCount;
			Engine.Step(step);
			next += step;
			// One command a frame, as taps come from a person, and none before a new scene started.
			if(loads == Engine.LoadCount && clock.Elapsed.TotalSeconds >= waitUntil && commands.TryTake(out string command))
			{
				if(Run(command.Trim(), ref waitUntil, clock.Elapsed.TotalSeconds))
					return 0;
			}
			double sleep = next - clock.Elapsed.TotalSeconds;
			if(sleep > 0)
				Thread.Sleep(TimeSpan.FromSeconds(sleep));
		}
		return 0;
	}

	// Returns true on quit.
	static bool Run(string command, ref double waitUntil, double now)
	{
		string[] words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		string rest = words.Length > 1 ? command.Substring(command.IndexOf(' ') + 1).Trim() : string.Empty;
		if(words.Length == 0)
			return false;
		switch(words[0])
		{
			case "quit":
				PlayerPrefs.Save();
				return true;
			case "wait":
				waitUntil = now + (double.TryParse(rest, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double seconds) ? seconds : 0);
				break;
			case "tap":
				if(words.Length < 3)
					Console.WriteLine("usage: tap <object> <handler> [argument]");
				else if(!Engine.Tap(words[1], words[2], words.Length > 3 ? string.Join(" ", words.Skip(3)) : null))
					Console.WriteLine("no active object named " + words[1]);
				break;
			case "type":
				if(!Engine.Type(rest))
					Console.WriteLine("no keyboard is open");
				break;
			case "enter":
			case "cancel":
				if(!Engine.CloseKeyboard(words[0] == "enter"))
					Console.WriteLine("no keyboard is open");
				break;
			case "show":
				if(rest.Length == 0)
				{
					foreach(string line in Engine.ScreenTexts())
						Console.WriteLine(line);
				}
				else
				{
					GameObject go = GameObject.Find(rest);
					if(go == null)
						Console.WriteLine("no active object named " + rest);
					else
						foreach(string line in Engine.Describe(go))
							Console.WriteLine(line);
				}
				break;
			default:
				Console.WriteLine("unknown command: " + words[0]);
				break;
		}
		return false;
	}
}
