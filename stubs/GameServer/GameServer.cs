// Stand-in for the game's server: one level on 127.0.0.1, plain. Players join with team, name and
// rank; every turn each team's most voted order (rank-weighted, none = wait) is played, and one
// client, the moderator, reports the level's state. Lines are "kind|field|field...", as the
// game's NetworkManager reads and writes them. Written for this project; not the real server.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

public class GameServer
{
	class Player
	{
		public TcpClient Client;
		public StreamWriter Writer;
		public bool Joined;
		public int Team, Rank = 1, Score;
		public string Name = "Guest";
	}

	readonly object gate = new object();
	readonly List<Player> players = new List<Player>();
	readonly TcpListener listener;
	readonly double turnSeconds;
	readonly int[] victories = new int[3];
	readonly int[] reload = { 0, 4, 4 };
	int[][] tallies = { new int[7], new int[7], new int[7] };
	int map = 1, turn, shots;
	string lastEnvironment;
	bool stopped;

	public Action<string> Log = Console.WriteLine;

	// Port 0 takes a free port; turn seconds 0 leaves the turns to Turn().
	public GameServer(int port, double turnSeconds)
	{
		listener = new TcpListener(IPAddress.Loopback, port);
		this.turnSeconds = turnSeconds;
	}

	public int Port { get { return ((IPEndPoint) listener.LocalEndpoint).Port; } }

	public static int Main(string[] args)
	{
		int port = args.Length > 0 ? int.Parse(args[0]) : 7777;
		double seconds = args.Length > 1 ? double.Parse(args[1], CultureInfo.InvariantCulture) : 5;
		GameServer server = new GameServer(port, seconds);
		server.Start();
		Console.WriteLine("game server stand-in on 127.0.0.1:" + server.Port + ", a turn every " + seconds + " s; Ctrl+C stops it");
		Thread.Sleep(Timeout.Infinite);
		return 0;
	}

	public void Start()
	{
		listener.Start();
		new Thread(Accept) { IsBackground = true }.Start();
		if(turnSeconds > 0)
			new Thread(() => { while(!stopped) { Thread.Sleep(TimeSpan.FromSeconds(turnSeconds)); Turn(); } }) { IsBackground = true }.Start();
	}

	public void Stop()
	{
		stopped = true;
		listener.Stop();
		lock(gate)
		{
			foreach(Player p in players)
				p.Client.Close();
			players.Clear();
		}
	}

	void Accept()
	{
		try
		{
			while(!stopped)
			{
				TcpClient client = listener.AcceptTcpClient();
				Player player = new Player { Client = client, Writer = new StreamWriter(client.GetStream()) { AutoFlush = true } };
				lock(gate)
					players.Add(player);
				new Thread(() => Read(player)) { IsBackground = true }.Start();
			}
		}
		catch(SocketException) { }
		catch(ObjectDisposedException) { }
	}

	void Read(Player player)
	{
		try
		{
			StreamReader reader = new StreamReader(player.Client.GetStream());
			string line;
			while((line = reader.ReadLine()) != null)
			{
				lock(gate)
				{
					try
					{
						Handle(player, line.Split('|'));
					}
					catch(Exception e) when(e is FormatException || e is IndexOutOfRangeException)
					{
						Log("dropped a malformed line: " + line);
					}
				}
			}
		}
		catch(IOException) { }
		catch(ObjectDisposedException) { }
		lock(gate)
			players.Remove(player);
		player.Client.Close();
	}

	static void Send(Player player, string line)
	{
		try
		{
			player.Writer.WriteLine(line);
		}
		catch(IOException) { }
		catch(ObjectDisposedException) { }
	}

	IEnumerable<Player> Joined(int team = 0)
	{
		return players.Where(p => p.Joined && (team == 0 || p.Team == team)).ToList();
	}

	void Handle(Player player, string[] p)
	{
		switch(p[0])
		{
			case "level":
				Send(player, "granted");
				break;
			case "join":
				player.Team = int.Parse(p[1]);
				player.Name = p[2];
				player.Rank = int.Parse(p[3]);
				player.Joined = true;
				Log(player.Name + " joined team " + player.Team);
				Send(player, "level|" + map);
				if(turn > 0)
					Send(player, TurnLine());
				if(lastEnvironment != null)
					Send(player, "env|" + lastEnvironment);
				break;
			case "info":
				Send(player, "info|" + victories[1] + "|" + victories[2] + "|" + map + "|" + shots + "|" + turn);
				break;
			case "rankings":
				Send(player, Rankings(player, 0));
				break;
			case "order":
				int team = int.Parse(p[1]), order = int.Parse(p[3]);
				player.Rank = int.Parse(p[4]);
				player.Score = int.Parse(p[5]);
				Log(player.Name + " of team " + team + " voted " + order + " in turn " + p[2]);
				// order 7 is "no vote"; a vote for an ended turn is not counted
				if(int.Parse(p[2]) == turn && order >= 0 && order < 7 && (team == 1 || team == 2))
				{
					tallies[team][order] += player.Rank;
					foreach(Player mate in Joined(team))
						Send(mate, "votes|" + turn + "|" + string.Join("|", tallies[team]));
				}
				break;
			case "env":
				OnEnvironment(p[2]);
				break;
			case "chat":
				foreach(Player mate in Joined(int.Parse(p[1])))
					Send(mate, "chat|" + p[2] + ":" + p[3] + ":" + p[4]);
				break;
			case "name":
				player.Name = p[1];
				break;
			default:
				throw new FormatException();
		}
	}

	// A finished round (state above 0) counts the victory, sends each client its final rankings
	// before the environment, and starts a new map.
	void OnEnvironment(string environment)
	{
		int state = int.Parse(environment.Substring(environment.LastIndexOf(',') + 1));
		if(state > 0)
		{
			victories[state]++;
			foreach(Player player in Joined())
				Send(player, Rankings(player, 1));
		}
		foreach(Player player in Joined())
			Send(player, "env|" + environment);
		lastEnvironment = environment;
		if(state > 0)
		{
			Log("round over, won by team " + state);
			map++;
			turn = shots = 0;
			lastEnvironment = null;
			reload[1] = reload[2] = 4;
			tallies = new[] { new int[7], new int[7], new int[7] };
		}
	}

	// The most voted order; a tie goes to the lower order code; no vote is wait (4).
	static int MostVoted(int[] tally)
	{
		int best = -1;
		for(int order = 0; order < tally.Length; order++)
		{
			if(tally[order] > 0 && (best < 0 || tally[order] > tally[best]))
				best = order;
		}
		return best < 0 ? 4 : best;
	}

	string TurnLine()
	{
		return "turn|" + turn + "|" + Joined(1).Count() + "|" + Joined(2).Count() + "|" + reload[1] + "|" + reload[2];
	}

	public void Turn()
	{
		lock(gate)
		{
			int[] orders = { 0, MostVoted(tallies[1]), MostVoted(tallies[2]) };
			for(int team = 1; team <= 2; team++)
			{
				if(orders[team] == 5 || orders[team] == 6)
					shots++;
				reload[team] = orders[team] == 6 ? 0 : Math.Min(reload[team] + 1, 4);
			}
			Log("turn " + turn + " played: orders " + orders[1] + " and " + orders[2]);
			foreach(Player player in Joined())
				Send(player, "orders|" + orders[1] + "|" + orders[2]);
			turn++;
			tallies = new[] { new int[7], new int[7], new int[7] };
			foreach(Player player in Joined())
				Send(player, TurnLine());
			Player moderator = Joined().FirstOrDefault();
			if(moderator != null)
				Send(moderator, "moderator|1");
		}
	}

	// Each team's top 4 by score as "name,rank" ("x,0" for an empty row), and the asker's place in
	// its team (0 when it has not joined).
	string Rankings(Player asker, int final)
	{
		string[] lists = new string[3];
		int place = 0;
		for(int team = 1; team <= 2; team++)
		{
			List<Player> ranked = Joined(team).OrderByDescending(p => p.Score).ToList();
			lists[team] = string.Join(";", Enumerable.Range(0, 4).Select(i => i < ranked.Count ? ranked[i].Name + "," + ranked[i].Rank : "x,0"));
			if(asker.Joined && asker.Team == team)
				place = ranked.IndexOf(asker) + 1;
		}
		return "rankings|" + final + "|" + place + "|" + lists[1] + "|" + lists[2];
	}
}
